/*
 * Builds one shared Entity Framework Core runtime model for BrainDbContext, covering eleven entity
 * types. The static constructor creates the model, fills it through Initialize on the calling
 * thread or on a dedicated thread, and only then publishes it through Instance. Initialize creates
 * every entity type first, then adds their annotations, then records the product version.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using static WelreLio.Core.Data.BrainDataConnection;

namespace WelreLio.Client.Data.BrainDbContextModel
{
    [DbContext(typeof(BrainDbContext))]
    public partial class BrainDbContextModel : RuntimeModel
    {
        /// <summary>
        /// True only when the AppContext switch is present and set to true. A missing switch counts
        /// as false.
        /// </summary>
        private static readonly bool _useOldBehavior31751 =
            System.AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;

        static BrainDbContextModel()
        {
            var model = new BrainDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // Runs Initialize on a new thread whose maximum stack size is 10 * 1024 * 1024 =
                // 10,485,760 bytes, rather than the stack of the thread that triggered the static
                // constructor.
                var thread = new Thread(model.Initialize, 10 * 1024 * 1024);
                thread.Start();
                // Blocks until Initialize finishes, so the model is fully built before it is
                // stored.
                thread.Join();
            }

            // Assigned only after initialization completes. Because the static constructor runs
            // before Instance can be read, callers never see null or a partly built model.
            _instance = model;
        }

        private static BrainDbContextModel _instance;
        public static IModel Instance => _instance;

        private void Initialize()
        {
            var attachment = AttachmentEntityType.Create(this, null);
            var brainSetting = BrainSettingEntityType.Create(this, null);
            var brainUser = BrainUserEntityType.Create(this, null);
            var calendarEvent = CalendarEventEntityType.Create(this, null);
            var fieldDefinition = FieldDefinitionEntityType.Create(this, null);
            var fieldInstance = FieldInstanceEntityType.Create(this, null);
            var link = LinkEntityType.Create(this, null);
            var modificationLog = ModificationLogEntityType.Create(this, null);
            var syncPoint = SyncPointEntityType.Create(this, null);
            var thought = ThoughtEntityType.Create(this, null);
            var tombstone = TombstoneEntityType.Create(this, null);

            // Annotations are added only after all eleven entity types exist in the model.
            AttachmentEntityType.CreateAnnotations(attachment);
            BrainSettingEntityType.CreateAnnotations(brainSetting);
            BrainUserEntityType.CreateAnnotations(brainUser);
            CalendarEventEntityType.CreateAnnotations(calendarEvent);
            FieldDefinitionEntityType.CreateAnnotations(fieldDefinition);
            FieldInstanceEntityType.CreateAnnotations(fieldInstance);
            LinkEntityType.CreateAnnotations(link);
            ModificationLogEntityType.CreateAnnotations(modificationLog);
            SyncPointEntityType.CreateAnnotations(syncPoint);
            ThoughtEntityType.CreateAnnotations(thought);
            TombstoneEntityType.CreateAnnotations(tombstone);

            AddAnnotation("ProductVersion", "8.0.6");
            // The generated CreateRelationalModel is not part of this source, so the relational
            // model is not built here.
        }
    }
}
