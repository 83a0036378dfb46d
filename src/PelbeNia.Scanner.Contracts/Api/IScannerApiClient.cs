/*
 * Asynchronous client contract for the scanner API: creating and polling a device session,
 * checking in, completing an upload and reading upload status. Every call pairs one typed request
 * with a cancellation token and returns a typed response.
 */
namespace PelbeNia.Scanner.Contracts.Api;

public interface IScannerApiClient
{
    Task<CreateDeviceSessionResponse> CreateDeviceSessionAsync(
        CreateDeviceSessionRequest request,
        CancellationToken cancellationToken
    );

    Task<PollDeviceSessionResponse> PollDeviceSessionAsync(
        PollDeviceSessionRequest request,
        CancellationToken cancellationToken
    );

    Task<CheckInResponse> CheckInAsync(
        CheckInRequest request,
        CancellationToken cancellationToken
    );

    Task<CompleteUploadResponse> CompleteUploadAsync(
        CompleteUploadRequest request,
        CancellationToken cancellationToken
    );

    Task<GetUploadStatusResponse> GetUploadStatusAsync(
        GetUploadStatusRequest request,
        CancellationToken cancellationToken
    );
}
