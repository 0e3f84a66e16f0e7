using System.Runtime.Serialization;
using WelreLio.Sys;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Holds note text and its NoteType in private fields. CreateSuccess sets both fields, PostProcess
/// can replace the text later, and the read-only properties expose them under "notes" and
/// "noteType".
/// </summary>
public class NotesResponse : Response<NotesResponse>
{
    private string notes;
    private NoteType noteType;

    public NotesResponse()
    {
    }

    public static NotesResponse CreateSuccess(string notes, NoteType noteType)
    {
        return new NotesResponse
        {
            notes = notes,
            noteType = noteType
        };
    }

    [DataMember(Name = "notes")]
    public string Notes
    {
        // Whenever Utils.isEmpty reports the stored text as empty, the getter returns "", so
        // readers get a string and not null.
        get
        {
            if(Utils.isEmpty(notes))
            {
                return "";
            }

            return notes;
        }
    }

    [DataMember(Name = "noteType")]
    public NoteType NoteType => noteType;

    /// <summary>
    /// Replaces only the text; the note type set at creation is kept.
    /// </summary>
    public void PostProcess(string notes)
    {
        this.notes = notes;
    }
}
