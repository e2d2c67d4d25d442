/*
 * Shows the given share URL as a QR code image and as text, with a close button.
 */
using System.Windows;

namespace PhotoBoothClient.Views;

public partial class QrShareWindow : Window
{
    public QrShareWindow(string shareUrl)
    {
        InitializeComponent();
        QrImage.Source = Services.SharingService.BuildQrCodeImage(shareUrl);
        UrlText.Text = shareUrl;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
