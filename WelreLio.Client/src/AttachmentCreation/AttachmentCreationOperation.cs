/*
 * Builds the description of one pending attachment from a path string, which is either a file URI
 * or some other absolute URI treated as a URL. The constructor does all the work. It resolves the
 * path, decides whether the source is a directory, a file or a URL, and fills in the name,
 * location and size fields. It also records alerts and sets CanContinue to false when the
 * attachment cannot be made. A caller then assigns Destination, checks CanContinue and Alerts, and
 * calls PrepareDestinationAsync. That call passes on the thought name the constructor chose.
 * FlagForExeedingMaxInternalFileNameLength lets other code in the assembly reject the operation
 * after construction.
 */
using System.Net;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;

namespace WelreLio.Client.AttachmentCreation
{
    public sealed class AttachmentCreationOperation
    {
        public IAttachmentDestination Destination { get; set; }
        public BasicAttachmentType    BasicAttachmentType { get; private set; }
        public string                   SourcePath          { get; private set; }
        public string                   AttachmentName      { get; set; }
        /// <summary>
        /// This is recomputed from the current AttachmentName on every read, so it follows any
        /// later clipping or reassignment.
        /// </summary>
        public string                   AttachmentNameWithIllegalCharactersFiltered => Utils.FilterIllegalFilenameCharacters(AttachmentName);

        public string AttachmentLocation     { get; set; }
        public DateTime AttachmentLastWriteTimeUtc { get; set; }
        public long     AttachmentLength           { get; set; }
        public bool     IsSubOperation             { get; set; }
        public bool     WasSkipped                 { get; set; }

        private readonly List<AttachmentOperationAlert> alerts = [];

        public IEnumerable<AttachmentOperationAlert> Alerts => alerts;
        public bool CanContinue { get; private set; }

        public UrlUpdateType UrlUpdateType { get; private set; }

        public string TruncatedSourcePath { get; private set; }

        /// <summary>
        /// Only the URL branch sets TruncatedSourcePath, so for files and directories this always
        /// equals SourcePath.
        /// </summary>
        public string EffectiveSourcePath => TruncatedSourcePath ?? SourcePath;

        /// <summary>
        /// This is the name handed to Destination.PrepareAsync. For a file it drops the extension,
        /// so "report.pdf" gives "report". For directories and URLs it copies AttachmentName before
        /// any clipping.
        /// </summary>
        private string proposedThoughtName;

        public AttachmentCreationOperation(string path, bool isDispositionInternal, UrlUpdateType urlUpdateType, string proposedName = null)
        {
            CanContinue   = true;
            SourcePath    = path;
            UrlUpdateType = urlUpdateType;

            // A string that is not an absolute URI is rejected here with no alert and no type set.
            // A Windows drive path such as C:\docs\a.txt does parse, as a file URI.
            if(!Uri.TryCreate(path, UriKind.Absolute, out var uri))
            {
                CanContinue = false;
                return;
            }

            if(uri.IsFile)
            {
                var nameImpactsFilterNames = true;
                // The path is replaced by the URI's LocalPath, so an escaped file URI becomes a
                // plain filesystem path before the existence checks.
                SourcePath = path          = uri.LocalPath;
                if(!Directory.Exists(path) && !File.Exists(path))
                {
                    // If the decoded path is not found, two variants are tried in turn: the path
                    // with one trailing space, then the URL-decoded path. The first variant that
                    // exists replaces the path. If neither exists, the original is kept and falls
                    // through to FileNotFound.
                    var path2 = path + " ";
                    if(Directory.Exists(path2) || File.Exists(path2))
                    {
                        SourcePath = path = path2;
                    }
                    else
                    {
                        var path3 = WebUtility.UrlDecode(path);
                        if(Directory.Exists(path3) || File.Exists(path3))
                        {
                            SourcePath = path = path3;
                        }
                    }
                }

                if(Directory.Exists(path))
                {
                    BasicAttachmentType = BasicAttachmentType.Directory;
                    AttachmentName      = new DirectoryInfo(path).Name;
                    AttachmentLocation  = AttachmentName;
                    proposedThoughtName = AttachmentName;
                    nameImpactsFilterNames = false;
                }
                else if(File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);

                    BasicAttachmentType       = BasicAttachmentType.File;
                    AttachmentName            = Path.GetFileName(path);
                    AttachmentLocation        = AttachmentName;
                    AttachmentLength          = fileInfo.Length;
                    AttachmentLastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                    proposedThoughtName       = Path.GetFileNameWithoutExtension(path);
                    nameImpactsFilterNames = true;
                }
                else
                {
                    // AttachmentName stays null in this case. The clipping check below is safe
                    // only because it tests CanContinue before reading AttachmentName.Length.
                    alerts.Add(AttachmentOperationAlert.FileNotFound);
                    CanContinue = false;
                }

                // This length check runs whatever the type, so an existing path longer than 1024
                // characters is rejected too, and a missing one collects both alerts.
                if(path.Length > 1024)
                {
                    alerts.Add(AttachmentOperationAlert.ExternalPathExceedsMaximumLength);
                    CanContinue = false;
                }

                // If the disposition of this attachment is internal, we have to clip it right away.
                // If the disposition is external, we must leave it alone when it's in excess of the
                // limit for an internal path because otherwise we will fail at enacting the operation
                // and the user won't abe able to figure out what went wrong.
                if((CanContinue && AttachmentName.Length > 150) && isDispositionInternal)
                {
                    // nameImpactsFilterNames is false for directories and true for files. It tells
                    // ClipName whether the name has an extension to consider. AttachmentLocation
                    // is reset so it keeps matching the clipped name.
                    AttachmentName     = NamingHelper.ClipName(AttachmentName, 150, nameImpactsFilterNames);
                    AttachmentLocation = AttachmentName;
                }
            }
            else
            {
                BasicAttachmentType = BasicAttachmentType.Url;

                // A long URL is truncated to 1023 characters and only raises an alert. CanContinue
                // stays true, unlike the file case.
                if(path.Length > 1024)
                {
                    TruncatedSourcePath = path.Substring(0, 1023);
                    alerts.Add(AttachmentOperationAlert.UrlWasTruncated);
                }

                // proposedName is used only for URLs. The title guess reads the full SourcePath,
                // not the truncated one. If it yields blank text, the raw URL becomes the name.
                AttachmentName      = proposedName ?? Utils.GuessURLTitle(SourcePath);
                if(string.IsNullOrWhiteSpace(AttachmentName)) AttachmentName = SourcePath;
                
                proposedThoughtName = AttachmentName;
            }
        }

        /// <summary>
        /// Rejects the operation after construction by clearing CanContinue and adding
        /// InternalPathExceedsMaximumLength.
        /// </summary>
        internal void FlagForExeedingMaxInternalFileNameLength()
        {
            CanContinue = false;
            alerts.Add(AttachmentOperationAlert.InternalPathExceedsMaximumLength);
        }

        /// <summary>
        /// Destination must be assigned before this call. The constructor never sets it, so a null
        /// Destination throws here.
        /// </summary>
        public async Task<bool> PrepareDestinationAsync(BrainContext brainContext, bool activateLastCreatedThought) => await Destination.PrepareAsync(brainContext, proposedThoughtName, activateLastCreatedThought);
    }
}
