using TelvoZa.Models;

namespace TelvoZa.Services.Interfaces;

public interface IPatchNotesService
{
    Task<List<PatchNoteData>> FetchPatchNotesAsync();
}
