using TelvoZa.Models;

namespace TelvoZa.Services.Interfaces;

public interface IPatchManager
{
    event Action<List<PatchNoteData>>? PatchNotesFetched;

    Task FetchPatchNotesAsync();
    Task<bool> UpdateAsync(UpdateType updateType, IProgress<ProgressReport> progress, CancellationToken cancellationToken = default);
    Task<CheckForUpdatesResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);
}
