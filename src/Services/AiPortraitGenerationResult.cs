/*
 * Immutable record bundling an image path, usage count and decimal credit balance.
 */
namespace PhotoBoothClient.Services;

public record AiPortraitGenerationResult(string ImagePath, int GenerationsUsed, decimal CreditBalancePhp);
