/*
 * Lists the states an AI portrait generation job can report.
 */
namespace PhotoBoothClient.Services;

public enum AiPortraitGenerationJobStatus
{
    Generating,
    Succeeded,
    Failed,
    Cancelled,
    Skipped
}
