using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace PhotoBoothClient.Views;

/// <summary>
/// Shows a QR code and the raw URL of the API's /station page, with no photo
/// attached.
/// </summary>
public partial class OnlineSharingStationWindow : Window
{
    public OnlineSharingStationWindow()
    {
        InitializeComponent();
        // The link has no photo attached, so this window only needs the API base address.
        var url = App.ApiBaseUrl + "/station";
        QrImage.Source = Services.SharingService.BuildQrCodeImage(url);
        UrlText.Text = url;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void UrlText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The OS opens the URL through the shell; a failure to launch is ignored.
        try { Process.Start(new ProcessStartInfo(UrlText.Text) { UseShellExecute = true }); }
        catch { }
    }
}
