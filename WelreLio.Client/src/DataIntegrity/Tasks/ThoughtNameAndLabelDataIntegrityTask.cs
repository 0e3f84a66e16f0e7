/*
 * Repairs a Thought's name and label in place. A blank name gets a generated replacement, carriage
 * returns are removed, newlines and tabs become spaces, and names and labels longer than 1024
 * characters are cut to 1024. The label is only checked when the name was not blank. Any change is
 * saved once through the run's data connection and the Thought's id is passed to the Evictor. Then
 * one issue is added for each kind of fix that was applied.
 */
using WelreLio.Core;
using WelreLio.Core.Data;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;

namespace WelreLio.Client.DataIntegrity.Tasks;

public sealed class ThoughtNameAndLabelDataIntegrityTask : EntityDataIntegrityTask<Thought>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.EmptyThoughtNameDataIntegrityTask");

    public override Task ProcessAsync(DataIntegrityRunContext runContext, Thought thought)
    {
        var fixEmptyName = false;
        var fixInvalidChars = false;
        var fixTooLongName = false;
        var fixTooLongLabel = false;

        // These values are captured before any edits, so the trim messages count from the original
        // lengths. For example, a name of 1500 characters with no control characters reports 476
        // removed.
        string nameBefore = thought.Name;
        string labelBefore = thought.Label;

        if (string.IsNullOrWhiteSpace(thought.Name))
        {
            if (thought.Name == null)
                logger.Warn($"Thought {thought.Id}, Name = NULL");
            else
                logger.Warn($"Thought {thought.Id}, Name = \"{thought.Name}\"");

            // The suffix is the first five characters of the Id's string form. An Id beginning
            // 3f2a9c1e gives "Repaired Thought 3f2a9".
            thought.Name = "Repaired Thought " + thought.Id.ToString().Substring(0, 5);
            fixEmptyName = true;
        }
        else
        {
            // Carriage returns are removed before newlines are replaced, so "a\r\nb" becomes "a b"
            // with one space rather than two.
            if (thought.Name.Contains("\n") || thought.Name.Contains("\t") || thought.Name.Contains("\r"))
            {
                logger.Warn($"Thought name contains newline characters. Removing newline characters. ThoughtId: {thought.Id}.");
                thought.Name = thought.Name.Replace("\r", "");
                thought.Name = thought.Name.Replace('\n', ' ');
                thought.Name = thought.Name.Replace('\t', ' ');
                fixInvalidChars = true;
            }

            // The length check runs after the character cleanup, so it sees the cleaned name.
            if (thought.Name.Length > 1024)
            {
                logger.Warn($"Thought name exceeds {1024} characters. Trimming. ThoughtId: {thought.Id}.");
                thought.Name = thought.Name.Remove(1024);
                fixTooLongName = true;
            }

            if (thought.Label != null && thought.Label.Length > 1024)
            {
                logger.Warn($"Thought label exceeds {1024} characters. Trimming. ThoughtId: {thought.Id}.");
                thought.Label = thought.Label.Remove(1024);
                fixTooLongLabel = true;
            }
        }

        if (fixEmptyName || fixInvalidChars || fixTooLongName || fixTooLongLabel)
        {
            // One UpdateSyncable call covers every combination of fixes.
            runContext.DataConnection.UpdateSyncable(thought);
            runContext.Evictor.WithThoughts(thought.Id);
        }

        // The issues are independent. A Thought whose name had both tabs and excess length gets
        // two issues, and the short descriptions show the repaired name.
        if (fixEmptyName)
        {
            runContext.Issues.Add(new()
            {
                ShortDescription = Localization.GetText("DataIntegrity.EmptyThoughtNameShortDescription", thought.Name),
                LongDescription = Localization.GetText("DataIntegrity.EmptyThoughtNameLongDescription"),
                Entity = thought,
            });
        }

        if (fixInvalidChars)
        {
            runContext.Issues.Add(new()
            {
                ShortDescription = Localization.GetText("DataIntegrity.RepairedThoughtNameShortDescription", thought.Name),
                LongDescription = Localization.GetText("DataIntegrity.RepairedThoughtNameLongDescription"),
                Entity = thought,
            });
        }

        if (fixTooLongName)
        {
            runContext.Issues.Add(new()
            {
                ShortDescription = Localization.GetText("DataIntegrity.TrimmedThoughtNameShortDescription"),
                LongDescription = Localization.GetText("DataIntegrity.TrimmedThoughtNameLongDescription", (nameBefore.Length - 1024).ToString()),
                Entity = thought,
            });
        }

        if (fixTooLongLabel)
        {
            runContext.Issues.Add(new()
            {
                ShortDescription = Localization.GetText("DataIntegrity.TrimmedThoughtLabelShortDescription"),
                LongDescription = Localization.GetText("DataIntegrity.TrimmedThoughtLabelLongDescription", (labelBefore.Length - 1024).ToString()),
                Entity = thought,
            });
        }

        return Task.CompletedTask;
    }
}
