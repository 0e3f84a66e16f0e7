/*
 * Builds the read-only Entity Framework Core runtime model for ClientDbContext once, the first
 * time the class is used, and publishes it through Instance. The static constructor creates the
 * object and runs Initialize. Initialize creates all eleven entity types, then adds their
 * annotations, then attaches a relational model that CreateRelationalModel builds. That method
 * visits the entity types in the same order and builds two views of each. One is a default table
 * named after the entity's full type name; the other is the named table with its columns,
 * nullability and primary key, and every column is linked to the property that fills it. The
 * relational model is made read-only before it is stored, so nothing may change it after
 * Initialize returns.
 */
namespace WelreLio.Client.Data.ClientDbContextModel
{
    using static WelreLio.Client.Data.ClientDataConnection;
    using Microsoft.EntityFrameworkCore.Metadata.Internal;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using WelreLio.Client.Model;
    using global::Microsoft.EntityFrameworkCore;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Threading;
    /// <summary>
    /// The DbContext attribute ties this model to ClientDbContext, so EF Core can use it as that
    /// context's prebuilt model. RuntimeModel supplies the FindEntityType, AddAnnotation and
    /// AddRuntimeAnnotation members used below.
    /// </summary>
    [DbContext(typeof(ClientDbContext))]
    public class ClientDbContextModel : RuntimeModel
    {
        /// <summary>
        /// Set once in the static constructor and never changed afterwards. It is true only when
        /// the host has set the AppContext switch to true, and that selects the path that builds
        /// the model on the calling thread.
        /// </summary>
        private static readonly bool _useOldBehavior31751;

        /// <summary>
        /// The runtime runs this once, before Instance is first read. Any other thread that touches
        /// the type meanwhile waits until the constructor finishes, so all readers see the same
        /// single _instance.
        /// </summary>
        static ClientDbContextModel()
        {
            // TryGetSwitch returns false when the switch was never set, and the && also needs the
            // value to be true. An unset switch and a switch set to false both lead to the
            // worker-thread path.
            _useOldBehavior31751 = AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;

            // The instance is built completely before it is published; _instance is assigned only
            // after Initialize has returned on either path.
            var model = new ClientDbContextModel();

            if (_useOldBehavior31751)
            {
                // Initialize runs on the caller's own stack here. If it throws, the static
                // constructor fails, and later uses of the type raise a
                // TypeInitializationException.
                model.Initialize();
            }
            else
            {
                // The second argument is the maximum stack size: 10 * 1024 * 1024 = 10,485,760
                // bytes. Initialize therefore gets a stack of that size whatever the calling
                // thread's stack limit is.
                var thread = new Thread(model.Initialize, 10 * 1024 * 1024);
                thread.Start();
                // Join blocks until Initialize returns, so _instance is never assigned a
                // half-built model. An exception thrown on the worker thread is not passed back
                // here; like any unhandled exception on a .NET thread, it ends the process.
                thread.Join();
            }

            // Publishing happens last, after both the entity types and the relational model
            // annotation are in place.
            _instance = model;
        }

        private static ClientDbContextModel _instance;
        /// <summary>
        /// Typed as IModel, the read-only model interface, so callers get the finished model
        /// without the RuntimeModel building members in the static type.
        /// </summary>
        public static IModel Instance => _instance;

        /// <summary>
        /// Works in two passes over the same eleven entity types: every Create call first, then
        /// every CreateAnnotations call. Because of that order, every entity type already exists in
        /// the model before any type's annotations are added, so an annotation step that refers to
        /// another entity type can find it. The relational model is built last, because it looks up
        /// entity types and their properties by name.
        /// </summary>
        private void Initialize()
        {
            // Each Create receives this model and null. The returned entity type is kept only so
            // it can be passed to its own CreateAnnotations call in the second pass.
            var account = AccountEntityType.Create(this, null);
            var attachmentToRevert = AttachmentToRevertEntityType.Create(this, null);
            var brain = BrainEntityType.Create(this, null);
            var brainActivation = BrainActivationEntityType.Create(this, null);
            var brainAutoSync = BrainAutoSyncEntityType.Create(this, null);
            var brainPastThoughtsList = BrainPastThoughtsListEntityType.Create(this, null);
            var clientBrain = ClientBrainEntityType.Create(this, null);
            var clientBrainAccessEntry = ClientBrainAccessEntryEntityType.Create(this, null);
            var endpoint = EndpointEntityType.Create(this, null);
            var metaSetting = MetaSettingEntityType.Create(this, null);
            var persistedClientSyncJob = PersistedClientSyncJobEntityType.Create(this, null);

            // The annotations are added in the same order the types were created; no
            // CreateAnnotations call runs until all eleven Create calls have finished.
            AccountEntityType.CreateAnnotations(account);
            AttachmentToRevertEntityType.CreateAnnotations(attachmentToRevert);
            BrainEntityType.CreateAnnotations(brain);
            BrainActivationEntityType.CreateAnnotations(brainActivation);
            BrainAutoSyncEntityType.CreateAnnotations(brainAutoSync);
            BrainPastThoughtsListEntityType.CreateAnnotations(brainPastThoughtsList);
            ClientBrainEntityType.CreateAnnotations(clientBrain);
            ClientBrainAccessEntryEntityType.CreateAnnotations(clientBrainAccessEntry);
            EndpointEntityType.CreateAnnotations(endpoint);
            MetaSettingEntityType.CreateAnnotations(metaSetting);
            PersistedClientSyncJobEntityType.CreateAnnotations(persistedClientSyncJob);

            // A plain model annotation holding the version string shown here. It is set before the
            // relational model is built.
            AddAnnotation("ProductVersion", "8.0.6");
            // Runs only after every entity type and its annotations exist. The result is stored
            // under the Relational:RelationalModel runtime annotation, where relational code reads
            // the table layout.
            AddRuntimeAnnotation("Relational:RelationalModel", CreateRelationalModel());
        }

        /// <summary>
        /// Follows the same steps for each of the eleven entity types, in the order Initialize
        /// created them. It fetches the entity type and builds its default mapping: a TableBase
        /// named after the full type name, holding ColumnBase columns, listed under
        /// Relational:DefaultMappings. It then builds the named Table with Column columns, a
        /// primary key, and a TableMapping listed under Relational:TableMappings. Each list is
        /// attached to the entity type while still empty and filled afterwards. This works because
        /// the annotation holds that same list object. Every store type is either TEXT or INTEGER.
        /// </summary>
        private IRelationalModel CreateRelationalModel()
        {
            // Every TableBase and Table below receives this object in its constructor and is then
            // registered in its DefaultTables or Tables collection.
            var relationalModel = new RelationalModel(this);

            // The ! only suppresses the nullable warning and adds no check. If the name matched no
            // entity type created in Initialize, FindEntityType would return null and the next
            // line would throw a NullReferenceException.
            var account = FindEntityType("WelreLio.Client.Model.Account")!;

            // Attached to the entity type while empty; the single default TableMappingBase is
            // added further down.
            var defaultTableMappings = new List<TableMappingBase<ColumnMappingBase>>();
            account.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings);
            // The default table uses the entity's full type name as its name, not the Accounts
            // name, and has no schema. Its columns are added in name order.
            var accountTableBase = new TableBase("WelreLio.Client.Model.Account", null, relationalModel);
            // AccountKey is INTEGER and has no IsNullable setting, so it is non-nullable like
            // every column here that is not marked IsNullable = true.
            var accountKeyColumnBase = new ColumnBase<ColumnMappingBase>("AccountKey", "INTEGER", accountTableBase);
            accountTableBase.Columns.Add("AccountKey", accountKeyColumnBase);
            var authenticationTokenIdColumnBase = new ColumnBase<ColumnMappingBase>("AuthenticationTokenId", "TEXT", accountTableBase);
            accountTableBase.Columns.Add("AuthenticationTokenId", authenticationTokenIdColumnBase);
            // Only columns with IsNullable = true accept null. In this entity they are
            // EmailAddress, FirstName, GroupIds, IsTwoFactorAuthEnabled, LastName,
            // OfflineAccessToken, SessionId and Username.
            var emailAddressColumnBase = new ColumnBase<ColumnMappingBase>("EmailAddress", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("EmailAddress", emailAddressColumnBase);
            var endpointIdColumnBase = new ColumnBase<ColumnMappingBase>("EndpointId", "TEXT", accountTableBase);
            accountTableBase.Columns.Add("EndpointId", endpointIdColumnBase);
            var firstNameColumnBase = new ColumnBase<ColumnMappingBase>("FirstName", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("FirstName", firstNameColumnBase);
            // The column is named GroupIds, but the mapping below feeds it from the property
            // GroupIdsSerialized, so the column and property names differ here.
            var groupIdsSerializedColumnBase = new ColumnBase<ColumnMappingBase>("GroupIds", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("GroupIds", groupIdsSerializedColumnBase);
            var idColumnBase = new ColumnBase<ColumnMappingBase>("Id", "TEXT", accountTableBase);
            accountTableBase.Columns.Add("Id", idColumnBase);
            var isAuthenticatedColumnBase = new ColumnBase<ColumnMappingBase>("IsAuthenticated", "INTEGER", accountTableBase);
            accountTableBase.Columns.Add("IsAuthenticated", isAuthenticatedColumnBase);
            // A nullable INTEGER column, unlike IsAuthenticated, which is INTEGER and
            // non-nullable.
            var isTwoFactorAuthEnabledColumnBase = new ColumnBase<ColumnMappingBase>("IsTwoFactorAuthEnabled", "INTEGER", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("IsTwoFactorAuthEnabled", isTwoFactorAuthEnabledColumnBase);
            var lastNameColumnBase = new ColumnBase<ColumnMappingBase>("LastName", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("LastName", lastNameColumnBase);
            var offlineAccessTokenColumnBase = new ColumnBase<ColumnMappingBase>("OfflineAccessToken", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("OfflineAccessToken", offlineAccessTokenColumnBase);
            var sessionIdColumnBase = new ColumnBase<ColumnMappingBase>("SessionId", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("SessionId", sessionIdColumnBase);
            var userIdColumnBase = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", accountTableBase);
            accountTableBase.Columns.Add("UserId", userIdColumnBase);
            var usernameColumnBase = new ColumnBase<ColumnMappingBase>("Username", "TEXT", accountTableBase) { IsNullable = true };
            accountTableBase.Columns.Add("Username", usernameColumnBase);
            // DefaultTables is keyed by the full type name, and each key can be added only once,
            // so every entity type has exactly one default table.
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.Account", accountTableBase);
            // Links the entity type to its default table. The table records the mapping, and the
            // list attached above receives it.
            var accountTableMappingBase = new TableMappingBase<ColumnMappingBase>(account, accountTableBase, true);
            accountTableBase.AddTypeMapping(accountTableMappingBase, false);
            defaultTableMappings.Add(accountTableMappingBase);
            // Id is mapped first, then the other properties in name order. Each of the fourteen
            // columns gets exactly one mapping, and each property is found by the name it has on
            // the entity type, not by the column name.
            RelationalModel.CreateColumnMapping(idColumnBase, account.FindProperty("Id")!, accountTableMappingBase);
            // The AccountKey column is fed by the property AccountKeyInt. Renaming either side
            // means updating both this line and the matching line for the Accounts table.
            RelationalModel.CreateColumnMapping(accountKeyColumnBase, account.FindProperty("AccountKeyInt")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(authenticationTokenIdColumnBase, account.FindProperty("AuthenticationTokenId")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(emailAddressColumnBase, account.FindProperty("EmailAddress")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(endpointIdColumnBase, account.FindProperty("EndpointId")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(firstNameColumnBase, account.FindProperty("FirstName")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(groupIdsSerializedColumnBase, account.FindProperty("GroupIdsSerialized")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(isAuthenticatedColumnBase, account.FindProperty("IsAuthenticated")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(isTwoFactorAuthEnabledColumnBase, account.FindProperty("IsTwoFactorAuthEnabled")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(lastNameColumnBase, account.FindProperty("LastName")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(offlineAccessTokenColumnBase, account.FindProperty("OfflineAccessToken")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(sessionIdColumnBase, account.FindProperty("SessionId")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase, account.FindProperty("UserId")!, accountTableMappingBase);
            RelationalModel.CreateColumnMapping(usernameColumnBase, account.FindProperty("Username")!, accountTableMappingBase);
            // The second view is the Accounts table that the context's rows map to. It is attached
            // under its own annotation key, separate from the default mappings.
            List<TableMapping> accountTableMappings = new List<TableMapping>();
            account.SetRuntimeAnnotation("Relational:TableMappings", accountTableMappings);
            var accountsTable = new Table("Accounts", null, relationalModel);
            // Id comes first in this table, followed by the other columns in name order. The
            // names, store types and nullability are the same as in the default table above.
            var idColumn = new Column("Id", "TEXT", accountsTable);
            accountsTable.Columns.Add("Id", idColumn);
            var accountKeyColumn = new Column("AccountKey", "INTEGER", accountsTable);
            accountsTable.Columns.Add("AccountKey", accountKeyColumn);
            var authenticationTokenIdColumn = new Column("AuthenticationTokenId", "TEXT", accountsTable);
            accountsTable.Columns.Add("AuthenticationTokenId", authenticationTokenIdColumn);
            var emailAddressColumn = new Column("EmailAddress", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("EmailAddress", emailAddressColumn);
            var endpointIdColumn = new Column("EndpointId", "TEXT", accountsTable);
            accountsTable.Columns.Add("EndpointId", endpointIdColumn);
            var firstNameColumn = new Column("FirstName", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("FirstName", firstNameColumn);
            var groupIdsColumn = new Column("GroupIds", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("GroupIds", groupIdsColumn);
            var isAuthenticatedColumn = new Column("IsAuthenticated", "INTEGER", accountsTable);
            accountsTable.Columns.Add("IsAuthenticated", isAuthenticatedColumn);
            var isTwoFactorAuthEnabledColumn = new Column("IsTwoFactorAuthEnabled", "INTEGER", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("IsTwoFactorAuthEnabled", isTwoFactorAuthEnabledColumn);
            var lastNameColumn = new Column("LastName", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("LastName", lastNameColumn);
            var offlineAccessTokenColumn = new Column("OfflineAccessToken", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("OfflineAccessToken", offlineAccessTokenColumn);
            var sessionIdColumn = new Column("SessionId", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("SessionId", sessionIdColumn);
            var userIdColumn = new Column("UserId", "TEXT", accountsTable);
            accountsTable.Columns.Add("UserId", userIdColumn);
            var usernameColumn = new Column("Username", "TEXT", accountsTable) { IsNullable = true };
            accountsTable.Columns.Add("Username", usernameColumn);
            // The primary key is a single-column unique constraint on Id, named PK_Accounts.
            var pK_Accounts = new UniqueConstraint("PK_Accounts", accountsTable, new[] { idColumn });
            accountsTable.PrimaryKey = pK_Accounts;
            // GetKey looks up the key the Account entity type already declares, using the type's
            // full name and the key property names. The single name Id here has to match that
            // key's properties.
            var pK_AccountsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.Account", new[] { "Id" });
            // The link is recorded in both directions: the constraint lists the model key in
            // MappedKeys, and the key's own constraint list, which GetOrCreateUniqueConstraints
            // creates on first use, lists the constraint.
            pK_Accounts.MappedKeys.Add(pK_AccountsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_AccountsKey).Add(pK_Accounts);
            // The constraint is also registered by name on the table, so the table's unique
            // constraints include its primary key.
            accountsTable.UniqueConstraints.Add("PK_Accounts", pK_Accounts);
            // Tables is keyed by the pair of table name and schema. A null schema means no schema
            // is set, and a repeated pair would clash with the existing entry.
            relationalModel.Tables.Add(("Accounts", null), accountsTable);
            // Links the Account entity type to the Accounts table, set up the same way as the
            // default mapping above.
            var accountTablesTableMapping = new TableMapping(account, accountsTable, true);
            accountsTable.AddTypeMapping(accountTablesTableMapping, false);
            accountTableMappings.Add(accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn, account.FindProperty("Id")!, accountTablesTableMapping);
            // As in the default mapping, the AccountKey column is again fed by AccountKeyInt.
            RelationalModel.CreateColumnMapping(accountKeyColumn, account.FindProperty("AccountKeyInt")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(authenticationTokenIdColumn, account.FindProperty("AuthenticationTokenId")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(emailAddressColumn, account.FindProperty("EmailAddress")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(endpointIdColumn, account.FindProperty("EndpointId")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(firstNameColumn, account.FindProperty("FirstName")!, accountTablesTableMapping);
            // GroupIds is again fed by GroupIdsSerialized, the same pairing as in the default
            // mapping.
            RelationalModel.CreateColumnMapping(groupIdsColumn, account.FindProperty("GroupIdsSerialized")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(isAuthenticatedColumn, account.FindProperty("IsAuthenticated")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(isTwoFactorAuthEnabledColumn, account.FindProperty("IsTwoFactorAuthEnabled")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(lastNameColumn, account.FindProperty("LastName")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(offlineAccessTokenColumn, account.FindProperty("OfflineAccessToken")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(sessionIdColumn, account.FindProperty("SessionId")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn, account.FindProperty("UserId")!, accountTablesTableMapping);
            RelationalModel.CreateColumnMapping(usernameColumn, account.FindProperty("Username")!, accountTablesTableMapping);

            // The second entity type goes through the same steps as Account; only its names and
            // columns differ.
            var attachmentToRevert = FindEntityType("WelreLio.Client.Model.AttachmentToRevert")!;

            var defaultTableMappings0 = new List<TableMappingBase<ColumnMappingBase>>();
            attachmentToRevert.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings0);
            // Four columns, all TEXT and all non-nullable: AttachmentId, BrainId, Id and UserId.
            var attachmentToRevertTableBase = new TableBase("WelreLio.Client.Model.AttachmentToRevert", null, relationalModel);
            var attachmentIdColumnBase = new ColumnBase<ColumnMappingBase>("AttachmentId", "TEXT", attachmentToRevertTableBase);
            attachmentToRevertTableBase.Columns.Add("AttachmentId", attachmentIdColumnBase);
            var brainIdColumnBase = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", attachmentToRevertTableBase);
            attachmentToRevertTableBase.Columns.Add("BrainId", brainIdColumnBase);
            var idColumnBase0 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", attachmentToRevertTableBase);
            attachmentToRevertTableBase.Columns.Add("Id", idColumnBase0);
            var userIdColumnBase0 = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", attachmentToRevertTableBase);
            attachmentToRevertTableBase.Columns.Add("UserId", userIdColumnBase0);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.AttachmentToRevert", attachmentToRevertTableBase);
            var attachmentToRevertTableMappingBase = new TableMappingBase<ColumnMappingBase>(attachmentToRevert, attachmentToRevertTableBase, true);
            attachmentToRevertTableBase.AddTypeMapping(attachmentToRevertTableMappingBase, false);
            defaultTableMappings0.Add(attachmentToRevertTableMappingBase);
            // Id is mapped first here too; the remaining three properties have the same names as
            // their columns.
            RelationalModel.CreateColumnMapping(idColumnBase0, attachmentToRevert.FindProperty("Id")!, attachmentToRevertTableMappingBase);
            RelationalModel.CreateColumnMapping(attachmentIdColumnBase, attachmentToRevert.FindProperty("AttachmentId")!, attachmentToRevertTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase, attachmentToRevert.FindProperty("BrainId")!, attachmentToRevertTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase0, attachmentToRevert.FindProperty("UserId")!, attachmentToRevertTableMappingBase);
            List<TableMapping> attachmentToRevertTableMappings = new List<TableMapping>();
            attachmentToRevert.SetRuntimeAnnotation("Relational:TableMappings", attachmentToRevertTableMappings);
            // The table name AttachmentsToRevert does not follow the entity name
            // AttachmentToRevert; the name comes only from this string.
            var attachmentsToRevertTable = new Table("AttachmentsToRevert", null, relationalModel);
            var idColumn0 = new Column("Id", "TEXT", attachmentsToRevertTable);
            attachmentsToRevertTable.Columns.Add("Id", idColumn0);
            var attachmentIdColumn = new Column("AttachmentId", "TEXT", attachmentsToRevertTable);
            attachmentsToRevertTable.Columns.Add("AttachmentId", attachmentIdColumn);
            // Despite its variable name, this is a Column in the AttachmentsToRevert table that
            // holds BrainId, not a ColumnBase.
            var columnBase = new Column("BrainId", "TEXT", attachmentsToRevertTable);
            attachmentsToRevertTable.Columns.Add("BrainId", columnBase);
            var userIdColumn0 = new Column("UserId", "TEXT", attachmentsToRevertTable);
            attachmentsToRevertTable.Columns.Add("UserId", userIdColumn0);
            // The primary key is again the single Id column. The constraint takes its name from
            // the table, and the key lookup uses the entity's full type name.
            var pK_AttachmentsToRevert = new UniqueConstraint("PK_AttachmentsToRevert", attachmentsToRevertTable, new[] { idColumn0 });
            attachmentsToRevertTable.PrimaryKey = pK_AttachmentsToRevert;
            var pK_AttachmentsToRevertKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.AttachmentToRevert", new[] { "Id" });
            pK_AttachmentsToRevert.MappedKeys.Add(pK_AttachmentsToRevertKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_AttachmentsToRevertKey).Add(pK_AttachmentsToRevert);
            attachmentsToRevertTable.UniqueConstraints.Add("PK_AttachmentsToRevert", pK_AttachmentsToRevert);
            // The key is the table name with no schema, unlike the full-type-name key the default
            // table used in DefaultTables.
            relationalModel.Tables.Add(("AttachmentsToRevert", null), attachmentsToRevertTable);
            var attachmentsToRevertTablesTableMapping = new TableMapping(attachmentToRevert, attachmentsToRevertTable, true);
            attachmentsToRevertTable.AddTypeMapping(attachmentsToRevertTablesTableMapping, false);
            attachmentToRevertTableMappings.Add(attachmentsToRevertTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn0, attachmentToRevert.FindProperty("Id")!, attachmentsToRevertTablesTableMapping);
            RelationalModel.CreateColumnMapping(attachmentIdColumn, attachmentToRevert.FindProperty("AttachmentId")!, attachmentsToRevertTablesTableMapping);
            // The mapping uses that same BrainId column object, so the column and the BrainId
            // property are linked in the named table.
            RelationalModel.CreateColumnMapping(columnBase, attachmentToRevert.FindProperty("BrainId")!, attachmentsToRevertTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn0, attachmentToRevert.FindProperty("UserId")!, attachmentsToRevertTablesTableMapping);

            // The Brain entity maps to the Brains table using the same steps.
            var brain = FindEntityType("WelreLio.Client.Model.Brain")!;

            var defaultTableMappings1 = new List<TableMappingBase<ColumnMappingBase>>();
            brain.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings1);
            var brainTableBase = new TableBase("WelreLio.Client.Model.Brain", null, relationalModel);
            // BrainState is a non-nullable INTEGER column; its companion BrainStateContext is
            // nullable TEXT.
            var columnBase0 = new ColumnBase<ColumnMappingBase>("BrainState", "INTEGER", brainTableBase);
            brainTableBase.Columns.Add("BrainState", columnBase0);
            var columnBase1 = new ColumnBase<ColumnMappingBase>("BrainStateContext", "TEXT", brainTableBase) { IsNullable = true };
            brainTableBase.Columns.Add("BrainStateContext", columnBase1);
            var idColumnBase1 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", brainTableBase);
            brainTableBase.Columns.Add("Id", idColumnBase1);
            // LastIndexIntegrityCheck is stored as nullable TEXT, so a row may leave it empty.
            var lastIndexIntegrityCheckColumnBase = new ColumnBase<ColumnMappingBase>("LastIndexIntegrityCheck", "TEXT", brainTableBase) { IsNullable = true };
            brainTableBase.Columns.Add("LastIndexIntegrityCheck", lastIndexIntegrityCheckColumnBase);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.Brain", brainTableBase);
            var brainTableMappingBase = new TableMappingBase<ColumnMappingBase>(brain, brainTableBase, true);
            brainTableBase.AddTypeMapping(brainTableMappingBase, false);
            defaultTableMappings1.Add(brainTableMappingBase);
            // The four properties map one-to-one onto columns of the same names.
            RelationalModel.CreateColumnMapping(idColumnBase1, brain.FindProperty("Id")!, brainTableMappingBase);
            RelationalModel.CreateColumnMapping(columnBase0, brain.FindProperty("BrainState")!, brainTableMappingBase);
            RelationalModel.CreateColumnMapping(columnBase1, brain.FindProperty("BrainStateContext")!, brainTableMappingBase);
            RelationalModel.CreateColumnMapping(lastIndexIntegrityCheckColumnBase, brain.FindProperty("LastIndexIntegrityCheck")!, brainTableMappingBase);
            List<TableMapping> brainTableMappings = new List<TableMapping>();
            brain.SetRuntimeAnnotation("Relational:TableMappings", brainTableMappings);
            // The Brains table lists Id first, then BrainState, BrainStateContext and
            // LastIndexIntegrityCheck, matching the default table's columns.
            var brainsTable = new Table("Brains", null, relationalModel);
            var idColumn1 = new Column("Id", "TEXT", brainsTable);
            brainsTable.Columns.Add("Id", idColumn1);
            var brainStateColumn = new Column("BrainState", "INTEGER", brainsTable);
            brainsTable.Columns.Add("BrainState", brainStateColumn);
            var brainStateContextColumn = new Column("BrainStateContext", "TEXT", brainsTable) { IsNullable = true };
            brainsTable.Columns.Add("BrainStateContext", brainStateContextColumn);
            var lastIndexIntegrityCheckColumn = new Column("LastIndexIntegrityCheck", "TEXT", brainsTable) { IsNullable = true };
            brainsTable.Columns.Add("LastIndexIntegrityCheck", lastIndexIntegrityCheckColumn);
            // Single-column primary key on Id, linked to the Brain entity's key in the same
            // two-way way as for Accounts.
            var pK_Brains = new UniqueConstraint("PK_Brains", brainsTable, new[] { idColumn1 });
            brainsTable.PrimaryKey = pK_Brains;
            var pK_BrainsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.Brain", new[] { "Id" });
            pK_Brains.MappedKeys.Add(pK_BrainsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_BrainsKey).Add(pK_Brains);
            brainsTable.UniqueConstraints.Add("PK_Brains", pK_Brains);
            relationalModel.Tables.Add(("Brains", null), brainsTable);
            var brainTablesTableMapping = new TableMapping(brain, brainsTable, true);
            brainsTable.AddTypeMapping(brainTablesTableMapping, false);
            brainTableMappings.Add(brainTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn1, brain.FindProperty("Id")!, brainTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainStateColumn, brain.FindProperty("BrainState")!, brainTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainStateContextColumn, brain.FindProperty("BrainStateContext")!, brainTablesTableMapping);
            RelationalModel.CreateColumnMapping(lastIndexIntegrityCheckColumn, brain.FindProperty("LastIndexIntegrityCheck")!, brainTablesTableMapping);

            // BrainActivation uses the same layout, with a BrainId and UserId pair next to its Id.
            var brainActivation = FindEntityType("WelreLio.Client.Model.BrainActivation")!;

            var defaultTableMappings2 = new List<TableMappingBase<ColumnMappingBase>>();
            brainActivation.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings2);
            var brainActivationTableBase = new TableBase("WelreLio.Client.Model.BrainActivation", null, relationalModel);
            // Accessed is the one INTEGER column here. It is non-nullable, as are all four columns
            // of this entity.
            var accessedColumnBase = new ColumnBase<ColumnMappingBase>("Accessed", "INTEGER", brainActivationTableBase);
            brainActivationTableBase.Columns.Add("Accessed", accessedColumnBase);
            var brainIdColumnBase0 = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", brainActivationTableBase);
            brainActivationTableBase.Columns.Add("BrainId", brainIdColumnBase0);
            var idColumnBase2 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", brainActivationTableBase);
            brainActivationTableBase.Columns.Add("Id", idColumnBase2);
            var userIdColumnBase1 = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", brainActivationTableBase);
            brainActivationTableBase.Columns.Add("UserId", userIdColumnBase1);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.BrainActivation", brainActivationTableBase);
            var brainActivationTableMappingBase = new TableMappingBase<ColumnMappingBase>(brainActivation, brainActivationTableBase, true);
            brainActivationTableBase.AddTypeMapping(brainActivationTableMappingBase, false);
            defaultTableMappings2.Add(brainActivationTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase2, brainActivation.FindProperty("Id")!, brainActivationTableMappingBase);
            RelationalModel.CreateColumnMapping(accessedColumnBase, brainActivation.FindProperty("Accessed")!, brainActivationTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase0, brainActivation.FindProperty("BrainId")!, brainActivationTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase1, brainActivation.FindProperty("UserId")!, brainActivationTableMappingBase);
            List<TableMapping> brainActivationTableMappings = new List<TableMapping>();
            brainActivation.SetRuntimeAnnotation("Relational:TableMappings", brainActivationTableMappings);
            // The BrainActivations table adds Id first, then the other three columns in name
            // order.
            var brainActivationsTable = new Table("BrainActivations", null, relationalModel);
            var idColumn2 = new Column("Id", "TEXT", brainActivationsTable);
            brainActivationsTable.Columns.Add("Id", idColumn2);
            var accessedColumn = new Column("Accessed", "INTEGER", brainActivationsTable);
            brainActivationsTable.Columns.Add("Accessed", accessedColumn);
            var brainIdColumn = new Column("BrainId", "TEXT", brainActivationsTable);
            brainActivationsTable.Columns.Add("BrainId", brainIdColumn);
            var userIdColumn1 = new Column("UserId", "TEXT", brainActivationsTable);
            brainActivationsTable.Columns.Add("UserId", userIdColumn1);
            // The primary key is Id alone, so BrainId and UserId carry no uniqueness rule in this
            // model.
            var pK_BrainActivations = new UniqueConstraint("PK_BrainActivations", brainActivationsTable, new[] { idColumn2 });
            brainActivationsTable.PrimaryKey = pK_BrainActivations;
            var pK_BrainActivationsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.BrainActivation", new[] { "Id" });
            pK_BrainActivations.MappedKeys.Add(pK_BrainActivationsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_BrainActivationsKey).Add(pK_BrainActivations);
            brainActivationsTable.UniqueConstraints.Add("PK_BrainActivations", pK_BrainActivations);
            relationalModel.Tables.Add(("BrainActivations", null), brainActivationsTable);
            var brainActivationTablesTableMapping = new TableMapping(brainActivation, brainActivationsTable, true);
            brainActivationsTable.AddTypeMapping(brainActivationTablesTableMapping, false);
            brainActivationTableMappings.Add(brainActivationTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn2, brainActivation.FindProperty("Id")!, brainActivationTablesTableMapping);
            RelationalModel.CreateColumnMapping(accessedColumn, brainActivation.FindProperty("Accessed")!, brainActivationTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainIdColumn, brainActivation.FindProperty("BrainId")!, brainActivationTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn1, brainActivation.FindProperty("UserId")!, brainActivationTablesTableMapping);

            // BrainAutoSync has four columns: AutoSync as INTEGER, and BrainId, Id and UserId as
            // TEXT. None is nullable.
            var brainAutoSync = FindEntityType("WelreLio.Client.Model.BrainAutoSync")!;

            var defaultTableMappings3 = new List<TableMappingBase<ColumnMappingBase>>();
            brainAutoSync.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings3);
            var brainAutoSyncTableBase = new TableBase("WelreLio.Client.Model.BrainAutoSync", null, relationalModel);
            var autoSyncColumnBase = new ColumnBase<ColumnMappingBase>("AutoSync", "INTEGER", brainAutoSyncTableBase);
            brainAutoSyncTableBase.Columns.Add("AutoSync", autoSyncColumnBase);
            var brainIdColumnBase1 = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", brainAutoSyncTableBase);
            brainAutoSyncTableBase.Columns.Add("BrainId", brainIdColumnBase1);
            var idColumnBase3 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", brainAutoSyncTableBase);
            brainAutoSyncTableBase.Columns.Add("Id", idColumnBase3);
            var userIdColumnBase2 = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", brainAutoSyncTableBase);
            brainAutoSyncTableBase.Columns.Add("UserId", userIdColumnBase2);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.BrainAutoSync", brainAutoSyncTableBase);
            var brainAutoSyncTableMappingBase = new TableMappingBase<ColumnMappingBase>(brainAutoSync, brainAutoSyncTableBase, true);
            brainAutoSyncTableBase.AddTypeMapping(brainAutoSyncTableMappingBase, false);
            defaultTableMappings3.Add(brainAutoSyncTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase3, brainAutoSync.FindProperty("Id")!, brainAutoSyncTableMappingBase);
            RelationalModel.CreateColumnMapping(autoSyncColumnBase, brainAutoSync.FindProperty("AutoSync")!, brainAutoSyncTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase1, brainAutoSync.FindProperty("BrainId")!, brainAutoSyncTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase2, brainAutoSync.FindProperty("UserId")!, brainAutoSyncTableMappingBase);
            List<TableMapping> brainAutoSyncTableMappings = new List<TableMapping>();
            brainAutoSync.SetRuntimeAnnotation("Relational:TableMappings", brainAutoSyncTableMappings);
            // The table name matches the entity's short name. There is no clash with the default
            // table above, because DefaultTables and Tables are separate collections with
            // different keys.
            var brainAutoSyncTable = new Table("BrainAutoSync", null, relationalModel);
            var idColumn3 = new Column("Id", "TEXT", brainAutoSyncTable);
            brainAutoSyncTable.Columns.Add("Id", idColumn3);
            var autoSyncColumn = new Column("AutoSync", "INTEGER", brainAutoSyncTable);
            brainAutoSyncTable.Columns.Add("AutoSync", autoSyncColumn);
            var brainIdColumn0 = new Column("BrainId", "TEXT", brainAutoSyncTable);
            brainAutoSyncTable.Columns.Add("BrainId", brainIdColumn0);
            var userIdColumn2 = new Column("UserId", "TEXT", brainAutoSyncTable);
            brainAutoSyncTable.Columns.Add("UserId", userIdColumn2);
            // The constraint is named PK_BrainAutoSync after the table, whose name here matches
            // the entity's short name.
            var pK_BrainAutoSync = new UniqueConstraint("PK_BrainAutoSync", brainAutoSyncTable, new[] { idColumn3 });
            brainAutoSyncTable.PrimaryKey = pK_BrainAutoSync;
            var pK_BrainAutoSyncKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.BrainAutoSync", new[] { "Id" });
            pK_BrainAutoSync.MappedKeys.Add(pK_BrainAutoSyncKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_BrainAutoSyncKey).Add(pK_BrainAutoSync);
            brainAutoSyncTable.UniqueConstraints.Add("PK_BrainAutoSync", pK_BrainAutoSync);
            relationalModel.Tables.Add(("BrainAutoSync", null), brainAutoSyncTable);
            var brainAutoSyncTablesTableMapping = new TableMapping(brainAutoSync, brainAutoSyncTable, true);
            brainAutoSyncTable.AddTypeMapping(brainAutoSyncTablesTableMapping, false);
            brainAutoSyncTableMappings.Add(brainAutoSyncTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn3, brainAutoSync.FindProperty("Id")!, brainAutoSyncTablesTableMapping);
            RelationalModel.CreateColumnMapping(autoSyncColumn, brainAutoSync.FindProperty("AutoSync")!, brainAutoSyncTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainIdColumn0, brainAutoSync.FindProperty("BrainId")!, brainAutoSyncTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn2, brainAutoSync.FindProperty("UserId")!, brainAutoSyncTablesTableMapping);

            // BrainPastThoughtsList maps one property under a different column name.
            var brainPastThoughtsList = FindEntityType("WelreLio.Client.Model.BrainPastThoughtsList")!;

            var defaultTableMappings4 = new List<TableMappingBase<ColumnMappingBase>>();
            brainPastThoughtsList.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings4);
            var brainPastThoughtsListTableBase = new TableBase("WelreLio.Client.Model.BrainPastThoughtsList", null, relationalModel);
            var brainIdColumnBase2 = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", brainPastThoughtsListTableBase);
            brainPastThoughtsListTableBase.Columns.Add("BrainId", brainIdColumnBase2);
            var idColumnBase4 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", brainPastThoughtsListTableBase);
            brainPastThoughtsListTableBase.Columns.Add("Id", idColumnBase4);
            // The PastThoughtsList column is nullable TEXT. The mapping below feeds it from the
            // property SerializedPastThoughtsList, not from a property of the same name.
            var pastThoughtsListColumnBase = new ColumnBase<ColumnMappingBase>("PastThoughtsList", "TEXT", brainPastThoughtsListTableBase) { IsNullable = true };
            brainPastThoughtsListTableBase.Columns.Add("PastThoughtsList", pastThoughtsListColumnBase);
            var userIdColumnBase3 = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", brainPastThoughtsListTableBase);
            brainPastThoughtsListTableBase.Columns.Add("UserId", userIdColumnBase3);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.BrainPastThoughtsList", brainPastThoughtsListTableBase);
            var brainPastThoughtsListTableMappingBase = new TableMappingBase<ColumnMappingBase>(brainPastThoughtsList, brainPastThoughtsListTableBase, true);
            brainPastThoughtsListTableBase.AddTypeMapping(brainPastThoughtsListTableMappingBase, false);
            defaultTableMappings4.Add(brainPastThoughtsListTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase4, brainPastThoughtsList.FindProperty("Id")!, brainPastThoughtsListTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase2, brainPastThoughtsList.FindProperty("BrainId")!, brainPastThoughtsListTableMappingBase);
            // Here the column PastThoughtsList is tied to the property SerializedPastThoughtsList;
            // a property lookup by the column name would return null.
            RelationalModel.CreateColumnMapping(pastThoughtsListColumnBase, brainPastThoughtsList.FindProperty("SerializedPastThoughtsList")!, brainPastThoughtsListTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase3, brainPastThoughtsList.FindProperty("UserId")!, brainPastThoughtsListTableMappingBase);
            List<TableMapping> brainPastThoughtsListTableMappings = new List<TableMapping>();
            brainPastThoughtsList.SetRuntimeAnnotation("Relational:TableMappings", brainPastThoughtsListTableMappings);
            // The named table is the plural BrainPastThoughtsLists and holds the same four columns
            // as the default table.
            var brainPastThoughtsListsTable = new Table("BrainPastThoughtsLists", null, relationalModel);
            var idColumn4 = new Column("Id", "TEXT", brainPastThoughtsListsTable);
            brainPastThoughtsListsTable.Columns.Add("Id", idColumn4);
            var brainIdColumn1 = new Column("BrainId", "TEXT", brainPastThoughtsListsTable);
            brainPastThoughtsListsTable.Columns.Add("BrainId", brainIdColumn1);
            var pastThoughtsListColumn = new Column("PastThoughtsList", "TEXT", brainPastThoughtsListsTable) { IsNullable = true };
            brainPastThoughtsListsTable.Columns.Add("PastThoughtsList", pastThoughtsListColumn);
            var userIdColumn3 = new Column("UserId", "TEXT", brainPastThoughtsListsTable);
            brainPastThoughtsListsTable.Columns.Add("UserId", userIdColumn3);
            var pK_BrainPastThoughtsLists = new UniqueConstraint("PK_BrainPastThoughtsLists", brainPastThoughtsListsTable, new[] { idColumn4 });
            brainPastThoughtsListsTable.PrimaryKey = pK_BrainPastThoughtsLists;
            var pK_BrainPastThoughtsListsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.BrainPastThoughtsList", new[] { "Id" });
            pK_BrainPastThoughtsLists.MappedKeys.Add(pK_BrainPastThoughtsListsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_BrainPastThoughtsListsKey).Add(pK_BrainPastThoughtsLists);
            brainPastThoughtsListsTable.UniqueConstraints.Add("PK_BrainPastThoughtsLists", pK_BrainPastThoughtsLists);
            relationalModel.Tables.Add(("BrainPastThoughtsLists", null), brainPastThoughtsListsTable);
            var brainPastThoughtsListTablesTableMapping = new TableMapping(brainPastThoughtsList, brainPastThoughtsListsTable, true);
            brainPastThoughtsListsTable.AddTypeMapping(brainPastThoughtsListTablesTableMapping, false);
            brainPastThoughtsListTableMappings.Add(brainPastThoughtsListTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn4, brainPastThoughtsList.FindProperty("Id")!, brainPastThoughtsListTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainIdColumn1, brainPastThoughtsList.FindProperty("BrainId")!, brainPastThoughtsListTablesTableMapping);
            // The same property-to-column pairing as in the default mapping, repeated for the
            // named table.
            RelationalModel.CreateColumnMapping(pastThoughtsListColumn, brainPastThoughtsList.FindProperty("SerializedPastThoughtsList")!, brainPastThoughtsListTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn3, brainPastThoughtsList.FindProperty("UserId")!, brainPastThoughtsListTablesTableMapping);

            // ClientBrain is the widest entity after Account, with eight columns and none of them
            // nullable.
            var clientBrain = FindEntityType("WelreLio.Client.Model.ClientBrain")!;

            var defaultTableMappings5 = new List<TableMappingBase<ColumnMappingBase>>();
            clientBrain.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings5);
            var clientBrainTableBase = new TableBase("WelreLio.Client.Model.ClientBrain", null, relationalModel);
            var autoSyncColumnBase0 = new ColumnBase<ColumnMappingBase>("AutoSync", "INTEGER", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("AutoSync", autoSyncColumnBase0);
            var brainIdColumnBase3 = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("BrainId", brainIdColumnBase3);
            // BrainKey is an INTEGER column fed by the property BrainKeyInt; the same rename
            // appears in both mappings.
            var brainKeyColumnBase = new ColumnBase<ColumnMappingBase>("BrainKey", "INTEGER", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("BrainKey", brainKeyColumnBase);
            var brainStatusColumnBase = new ColumnBase<ColumnMappingBase>("BrainStatus", "INTEGER", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("BrainStatus", brainStatusColumnBase);
            // ConsecutiveSyncFailureCount is a non-nullable INTEGER, so every row carries a count.
            var consecutiveSyncFailureCountColumnBase = new ColumnBase<ColumnMappingBase>("ConsecutiveSyncFailureCount", "INTEGER", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("ConsecutiveSyncFailureCount", consecutiveSyncFailureCountColumnBase);
            var idColumnBase5 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("Id", idColumnBase5);
            // LastSyncDate is stored as a non-nullable INTEGER, not as TEXT, so every row must
            // carry a value.
            var lastSyncDateColumnBase = new ColumnBase<ColumnMappingBase>("LastSyncDate", "INTEGER", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("LastSyncDate", lastSyncDateColumnBase);
            var userIdColumnBase4 = new ColumnBase<ColumnMappingBase>("UserId", "TEXT", clientBrainTableBase);
            clientBrainTableBase.Columns.Add("UserId", userIdColumnBase4);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.ClientBrain", clientBrainTableBase);
            var clientBrainTableMappingBase = new TableMappingBase<ColumnMappingBase>(clientBrain, clientBrainTableBase, true);
            clientBrainTableBase.AddTypeMapping(clientBrainTableMappingBase, false);
            defaultTableMappings5.Add(clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase5, clientBrain.FindProperty("Id")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(autoSyncColumnBase0, clientBrain.FindProperty("AutoSync")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase3, clientBrain.FindProperty("BrainId")!, clientBrainTableMappingBase);
            // The only renamed property in this entity: BrainKeyInt feeds the BrainKey column.
            RelationalModel.CreateColumnMapping(brainKeyColumnBase, clientBrain.FindProperty("BrainKeyInt")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(brainStatusColumnBase, clientBrain.FindProperty("BrainStatus")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(consecutiveSyncFailureCountColumnBase, clientBrain.FindProperty("ConsecutiveSyncFailureCount")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(lastSyncDateColumnBase, clientBrain.FindProperty("LastSyncDate")!, clientBrainTableMappingBase);
            RelationalModel.CreateColumnMapping(userIdColumnBase4, clientBrain.FindProperty("UserId")!, clientBrainTableMappingBase);
            List<TableMapping> clientBrainTableMappings = new List<TableMapping>();
            clientBrain.SetRuntimeAnnotation("Relational:TableMappings", clientBrainTableMappings);
            // The ClientBrains table adds Id first, then AutoSync, BrainId, BrainKey, BrainStatus,
            // ConsecutiveSyncFailureCount, LastSyncDate and UserId.
            var clientBrainsTable = new Table("ClientBrains", null, relationalModel);
            var idColumn5 = new Column("Id", "TEXT", clientBrainsTable);
            clientBrainsTable.Columns.Add("Id", idColumn5);
            var autoSyncColumn0 = new Column("AutoSync", "INTEGER", clientBrainsTable);
            clientBrainsTable.Columns.Add("AutoSync", autoSyncColumn0);
            var brainIdColumn2 = new Column("BrainId", "TEXT", clientBrainsTable);
            clientBrainsTable.Columns.Add("BrainId", brainIdColumn2);
            var brainKeyColumn = new Column("BrainKey", "INTEGER", clientBrainsTable);
            clientBrainsTable.Columns.Add("BrainKey", brainKeyColumn);
            var brainStatusColumn0 = new Column("BrainStatus", "INTEGER", clientBrainsTable);
            clientBrainsTable.Columns.Add("BrainStatus", brainStatusColumn0);
            var consecutiveSyncFailureCountColumn = new Column("ConsecutiveSyncFailureCount", "INTEGER", clientBrainsTable);
            clientBrainsTable.Columns.Add("ConsecutiveSyncFailureCount", consecutiveSyncFailureCountColumn);
            var lastSyncDateColumn = new Column("LastSyncDate", "INTEGER", clientBrainsTable);
            clientBrainsTable.Columns.Add("LastSyncDate", lastSyncDateColumn);
            var userIdColumn4 = new Column("UserId", "TEXT", clientBrainsTable);
            clientBrainsTable.Columns.Add("UserId", userIdColumn4);
            // The primary key is Id alone, even though the table also has BrainId and BrainKey
            // columns.
            var pK_ClientBrains = new UniqueConstraint("PK_ClientBrains", clientBrainsTable, new[] { idColumn5 });
            clientBrainsTable.PrimaryKey = pK_ClientBrains;
            var pK_ClientBrainsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.ClientBrain", new[] { "Id" });
            pK_ClientBrains.MappedKeys.Add(pK_ClientBrainsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_ClientBrainsKey).Add(pK_ClientBrains);
            clientBrainsTable.UniqueConstraints.Add("PK_ClientBrains", pK_ClientBrains);
            relationalModel.Tables.Add(("ClientBrains", null), clientBrainsTable);
            var clientBrainTablesTableMapping = new TableMapping(clientBrain, clientBrainsTable, true);
            clientBrainsTable.AddTypeMapping(clientBrainTablesTableMapping, false);
            clientBrainTableMappings.Add(clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn5, clientBrain.FindProperty("Id")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(autoSyncColumn0, clientBrain.FindProperty("AutoSync")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainIdColumn2, clientBrain.FindProperty("BrainId")!, clientBrainTablesTableMapping);
            // BrainKeyInt is mapped again, this time to the named table's BrainKey column.
            RelationalModel.CreateColumnMapping(brainKeyColumn, clientBrain.FindProperty("BrainKeyInt")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainStatusColumn0, clientBrain.FindProperty("BrainStatus")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(consecutiveSyncFailureCountColumn, clientBrain.FindProperty("ConsecutiveSyncFailureCount")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(lastSyncDateColumn, clientBrain.FindProperty("LastSyncDate")!, clientBrainTablesTableMapping);
            RelationalModel.CreateColumnMapping(userIdColumn4, clientBrain.FindProperty("UserId")!, clientBrainTablesTableMapping);

            // ClientBrainAccessEntry is stored in a table whose name drops the Client prefix.
            var clientBrainAccessEntry = FindEntityType("WelreLio.Client.Model.ClientBrainAccessEntry")!;

            var defaultTableMappings6 = new List<TableMappingBase<ColumnMappingBase>>();
            clientBrainAccessEntry.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings6);
            var clientBrainAccessEntryTableBase = new TableBase("WelreLio.Client.Model.ClientBrainAccessEntry", null, relationalModel);
            // AccessType is a non-nullable INTEGER column; AccessorId, BrainId and Id are
            // non-nullable TEXT.
            var accessTypeColumnBase = new ColumnBase<ColumnMappingBase>("AccessType", "INTEGER", clientBrainAccessEntryTableBase);
            clientBrainAccessEntryTableBase.Columns.Add("AccessType", accessTypeColumnBase);
            var accessorIdColumnBase = new ColumnBase<ColumnMappingBase>("AccessorId", "TEXT", clientBrainAccessEntryTableBase);
            clientBrainAccessEntryTableBase.Columns.Add("AccessorId", accessorIdColumnBase);
            var brainIdColumnBase4 = new ColumnBase<ColumnMappingBase>("BrainId", "TEXT", clientBrainAccessEntryTableBase);
            clientBrainAccessEntryTableBase.Columns.Add("BrainId", brainIdColumnBase4);
            var idColumnBase6 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", clientBrainAccessEntryTableBase);
            clientBrainAccessEntryTableBase.Columns.Add("Id", idColumnBase6);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.ClientBrainAccessEntry", clientBrainAccessEntryTableBase);
            var clientBrainAccessEntryTableMappingBase = new TableMappingBase<ColumnMappingBase>(clientBrainAccessEntry, clientBrainAccessEntryTableBase, true);
            clientBrainAccessEntryTableBase.AddTypeMapping(clientBrainAccessEntryTableMappingBase, false);
            defaultTableMappings6.Add(clientBrainAccessEntryTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase6, clientBrainAccessEntry.FindProperty("Id")!, clientBrainAccessEntryTableMappingBase);
            RelationalModel.CreateColumnMapping(accessTypeColumnBase, clientBrainAccessEntry.FindProperty("AccessType")!, clientBrainAccessEntryTableMappingBase);
            RelationalModel.CreateColumnMapping(accessorIdColumnBase, clientBrainAccessEntry.FindProperty("AccessorId")!, clientBrainAccessEntryTableMappingBase);
            RelationalModel.CreateColumnMapping(brainIdColumnBase4, clientBrainAccessEntry.FindProperty("BrainId")!, clientBrainAccessEntryTableMappingBase);
            List<TableMapping> clientBrainAccessEntryTableMappings = new List<TableMapping>();
            clientBrainAccessEntry.SetRuntimeAnnotation("Relational:TableMappings", clientBrainAccessEntryTableMappings);
            // The table is named BrainAccessEntries, not ClientBrainAccessEntries, so a lookup by
            // the entity name will not find it in Tables.
            var brainAccessEntriesTable = new Table("BrainAccessEntries", null, relationalModel);
            var idColumn6 = new Column("Id", "TEXT", brainAccessEntriesTable);
            brainAccessEntriesTable.Columns.Add("Id", idColumn6);
            var accessTypeColumn = new Column("AccessType", "INTEGER", brainAccessEntriesTable);
            brainAccessEntriesTable.Columns.Add("AccessType", accessTypeColumn);
            var accessorIdColumn = new Column("AccessorId", "TEXT", brainAccessEntriesTable);
            brainAccessEntriesTable.Columns.Add("AccessorId", accessorIdColumn);
            var brainIdColumn3 = new Column("BrainId", "TEXT", brainAccessEntriesTable);
            brainAccessEntriesTable.Columns.Add("BrainId", brainIdColumn3);
            // The constraint takes its name from the table (PK_BrainAccessEntries), while GetKey
            // below still uses the entity's full type name.
            var pK_BrainAccessEntries = new UniqueConstraint("PK_BrainAccessEntries", brainAccessEntriesTable, new[] { idColumn6 });
            brainAccessEntriesTable.PrimaryKey = pK_BrainAccessEntries;
            var pK_BrainAccessEntriesKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.ClientBrainAccessEntry", new[] { "Id" });
            pK_BrainAccessEntries.MappedKeys.Add(pK_BrainAccessEntriesKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_BrainAccessEntriesKey).Add(pK_BrainAccessEntries);
            brainAccessEntriesTable.UniqueConstraints.Add("PK_BrainAccessEntries", pK_BrainAccessEntries);
            relationalModel.Tables.Add(("BrainAccessEntries", null), brainAccessEntriesTable);
            // Links the entity to BrainAccessEntries; its four column mappings follow, Id first.
            var clientBrainAccessEntryTablesTableMapping = new TableMapping(clientBrainAccessEntry, brainAccessEntriesTable, true);
            brainAccessEntriesTable.AddTypeMapping(clientBrainAccessEntryTablesTableMapping, false);
            clientBrainAccessEntryTableMappings.Add(clientBrainAccessEntryTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn6, clientBrainAccessEntry.FindProperty("Id")!, clientBrainAccessEntryTablesTableMapping);
            RelationalModel.CreateColumnMapping(accessTypeColumn, clientBrainAccessEntry.FindProperty("AccessType")!, clientBrainAccessEntryTablesTableMapping);
            RelationalModel.CreateColumnMapping(accessorIdColumn, clientBrainAccessEntry.FindProperty("AccessorId")!, clientBrainAccessEntryTablesTableMapping);
            RelationalModel.CreateColumnMapping(brainIdColumn3, clientBrainAccessEntry.FindProperty("BrainId")!, clientBrainAccessEntryTablesTableMapping);

            // Endpoint is the smallest Id-keyed entity, with three TEXT columns.
            var endpoint = FindEntityType("WelreLio.Client.Model.Endpoint")!;

            var defaultTableMappings7 = new List<TableMappingBase<ColumnMappingBase>>();
            endpoint.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings7);
            var endpointTableBase = new TableBase("WelreLio.Client.Model.Endpoint", null, relationalModel);
            var idColumnBase7 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", endpointTableBase);
            endpointTableBase.Columns.Add("Id", idColumnBase7);
            // Name and Value are both nullable, so only Id must be present in every row.
            var nameColumnBase = new ColumnBase<ColumnMappingBase>("Name", "TEXT", endpointTableBase) { IsNullable = true };
            endpointTableBase.Columns.Add("Name", nameColumnBase);
            var valueColumnBase = new ColumnBase<ColumnMappingBase>("Value", "TEXT", endpointTableBase) { IsNullable = true };
            endpointTableBase.Columns.Add("Value", valueColumnBase);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.Endpoint", endpointTableBase);
            var endpointTableMappingBase = new TableMappingBase<ColumnMappingBase>(endpoint, endpointTableBase, true);
            endpointTableBase.AddTypeMapping(endpointTableMappingBase, false);
            defaultTableMappings7.Add(endpointTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase7, endpoint.FindProperty("Id")!, endpointTableMappingBase);
            RelationalModel.CreateColumnMapping(nameColumnBase, endpoint.FindProperty("Name")!, endpointTableMappingBase);
            RelationalModel.CreateColumnMapping(valueColumnBase, endpoint.FindProperty("Value")!, endpointTableMappingBase);
            List<TableMapping> endpointTableMappings = new List<TableMapping>();
            endpoint.SetRuntimeAnnotation("Relational:TableMappings", endpointTableMappings);
            // The Endpoints table lists Id, Name and Value, in the same order as the default
            // table.
            var endpointsTable = new Table("Endpoints", null, relationalModel);
            var idColumn7 = new Column("Id", "TEXT", endpointsTable);
            endpointsTable.Columns.Add("Id", idColumn7);
            var nameColumn = new Column("Name", "TEXT", endpointsTable) { IsNullable = true };
            endpointsTable.Columns.Add("Name", nameColumn);
            var valueColumn = new Column("Value", "TEXT", endpointsTable) { IsNullable = true };
            endpointsTable.Columns.Add("Value", valueColumn);
            // A single-column primary key on Id, linked to the Endpoint entity's key in both
            // directions.
            var pK_Endpoints = new UniqueConstraint("PK_Endpoints", endpointsTable, new[] { idColumn7 });
            endpointsTable.PrimaryKey = pK_Endpoints;
            var pK_EndpointsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.Endpoint", new[] { "Id" });
            pK_Endpoints.MappedKeys.Add(pK_EndpointsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_EndpointsKey).Add(pK_Endpoints);
            endpointsTable.UniqueConstraints.Add("PK_Endpoints", pK_Endpoints);
            relationalModel.Tables.Add(("Endpoints", null), endpointsTable);
            var endpointTablesTableMapping = new TableMapping(endpoint, endpointsTable, true);
            endpointsTable.AddTypeMapping(endpointTablesTableMapping, false);
            endpointTableMappings.Add(endpointTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn7, endpoint.FindProperty("Id")!, endpointTablesTableMapping);
            RelationalModel.CreateColumnMapping(nameColumn, endpoint.FindProperty("Name")!, endpointTablesTableMapping);
            RelationalModel.CreateColumnMapping(valueColumn, endpoint.FindProperty("Value")!, endpointTablesTableMapping);

            // MetaSetting is the only entity here that has no Id column and is keyed by Name.
            var metaSetting = FindEntityType("WelreLio.Client.Model.MetaSetting")!;

            var defaultTableMappings8 = new List<TableMappingBase<ColumnMappingBase>>();
            metaSetting.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings8);
            var metaSettingTableBase = new TableBase("WelreLio.Client.Model.MetaSetting", null, relationalModel);
            // Name is a non-nullable TEXT column. It serves as the primary key below, so each
            // setting name can appear at most once in the table.
            var nameColumnBase0 = new ColumnBase<ColumnMappingBase>("Name", "TEXT", metaSettingTableBase);
            metaSettingTableBase.Columns.Add("Name", nameColumnBase0);
            var valueColumnBase0 = new ColumnBase<ColumnMappingBase>("Value", "TEXT", metaSettingTableBase) { IsNullable = true };
            metaSettingTableBase.Columns.Add("Value", valueColumnBase0);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.MetaSetting", metaSettingTableBase);
            var metaSettingTableMappingBase = new TableMappingBase<ColumnMappingBase>(metaSetting, metaSettingTableBase, true);
            metaSettingTableBase.AddTypeMapping(metaSettingTableMappingBase, false);
            defaultTableMappings8.Add(metaSettingTableMappingBase);
            RelationalModel.CreateColumnMapping(nameColumnBase0, metaSetting.FindProperty("Name")!, metaSettingTableMappingBase);
            RelationalModel.CreateColumnMapping(valueColumnBase0, metaSetting.FindProperty("Value")!, metaSettingTableMappingBase);
            List<TableMapping> metaSettingTableMappings = new List<TableMapping>();
            metaSetting.SetRuntimeAnnotation("Relational:TableMappings", metaSettingTableMappings);
            var metaSettingsTable = new Table("MetaSettings", null, relationalModel);
            var nameColumn0 = new Column("Name", "TEXT", metaSettingsTable);
            metaSettingsTable.Columns.Add("Name", nameColumn0);
            // Value is nullable, so a setting row can exist with no value.
            var valueColumn0 = new Column("Value", "TEXT", metaSettingsTable) { IsNullable = true };
            metaSettingsTable.Columns.Add("Value", valueColumn0);
            // The primary key is built on the Name column, not on an Id column like the other ten
            // tables.
            var pK_MetaSettings = new UniqueConstraint("PK_MetaSettings", metaSettingsTable, new[] { nameColumn0 });
            metaSettingsTable.PrimaryKey = pK_MetaSettings;
            // The key lookup passes Name as the key property. This must match the key the
            // MetaSetting entity type declares, or the constraint will not be tied to the model
            // key.
            var pK_MetaSettingsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.MetaSetting", new[] { "Name" });
            pK_MetaSettings.MappedKeys.Add(pK_MetaSettingsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_MetaSettingsKey).Add(pK_MetaSettings);
            metaSettingsTable.UniqueConstraints.Add("PK_MetaSettings", pK_MetaSettings);
            relationalModel.Tables.Add(("MetaSettings", null), metaSettingsTable);
            var metaSettingTablesTableMapping = new TableMapping(metaSetting, metaSettingsTable, true);
            metaSettingsTable.AddTypeMapping(metaSettingTablesTableMapping, false);
            metaSettingTableMappings.Add(metaSettingTablesTableMapping);
            RelationalModel.CreateColumnMapping(nameColumn0, metaSetting.FindProperty("Name")!, metaSettingTablesTableMapping);
            RelationalModel.CreateColumnMapping(valueColumn0, metaSetting.FindProperty("Value")!, metaSettingTablesTableMapping);

            // PersistedClientSyncJob is stored in a table named after the job, not after the
            // entity type.
            var persistedClientSyncJob = FindEntityType("WelreLio.Client.Model.PersistedClientSyncJob")!;

            var defaultTableMappings9 = new List<TableMappingBase<ColumnMappingBase>>();
            persistedClientSyncJob.SetRuntimeAnnotation("Relational:DefaultMappings", defaultTableMappings9);
            var persistedClientSyncJobTableBase = new TableBase("WelreLio.Client.Model.PersistedClientSyncJob", null, relationalModel);
            // Data is nullable TEXT, and Id is the only required column of this entity.
            var dataColumnBase = new ColumnBase<ColumnMappingBase>("Data", "TEXT", persistedClientSyncJobTableBase) { IsNullable = true };
            persistedClientSyncJobTableBase.Columns.Add("Data", dataColumnBase);
            var idColumnBase8 = new ColumnBase<ColumnMappingBase>("Id", "TEXT", persistedClientSyncJobTableBase);
            persistedClientSyncJobTableBase.Columns.Add("Id", idColumnBase8);
            relationalModel.DefaultTables.Add("WelreLio.Client.Model.PersistedClientSyncJob", persistedClientSyncJobTableBase);
            var persistedClientSyncJobTableMappingBase = new TableMappingBase<ColumnMappingBase>(persistedClientSyncJob, persistedClientSyncJobTableBase, true);
            persistedClientSyncJobTableBase.AddTypeMapping(persistedClientSyncJobTableMappingBase, false);
            defaultTableMappings9.Add(persistedClientSyncJobTableMappingBase);
            RelationalModel.CreateColumnMapping(idColumnBase8, persistedClientSyncJob.FindProperty("Id")!, persistedClientSyncJobTableMappingBase);
            RelationalModel.CreateColumnMapping(dataColumnBase, persistedClientSyncJob.FindProperty("Data")!, persistedClientSyncJobTableMappingBase);
            List<TableMapping> persistedClientSyncJobTableMappings = new List<TableMapping>();
            persistedClientSyncJob.SetRuntimeAnnotation("Relational:TableMappings", persistedClientSyncJobTableMappings);
            // The table name ClientSyncJobs drops the Persisted prefix of the entity name.
            var clientSyncJobsTable = new Table("ClientSyncJobs", null, relationalModel);
            var idColumn8 = new Column("Id", "TEXT", clientSyncJobsTable);
            clientSyncJobsTable.Columns.Add("Id", idColumn8);
            var dataColumn = new Column("Data", "TEXT", clientSyncJobsTable) { IsNullable = true };
            clientSyncJobsTable.Columns.Add("Data", dataColumn);
            // The primary key is Id alone, registered under PK_ClientSyncJobs.
            var pK_ClientSyncJobs = new UniqueConstraint("PK_ClientSyncJobs", clientSyncJobsTable, new[] { idColumn8 });
            clientSyncJobsTable.PrimaryKey = pK_ClientSyncJobs;
            var pK_ClientSyncJobsKey = RelationalModel.GetKey(this, "WelreLio.Client.Model.PersistedClientSyncJob", new[] { "Id" });
            pK_ClientSyncJobs.MappedKeys.Add(pK_ClientSyncJobsKey);
            RelationalModel.GetOrCreateUniqueConstraints(pK_ClientSyncJobsKey).Add(pK_ClientSyncJobs);
            clientSyncJobsTable.UniqueConstraints.Add("PK_ClientSyncJobs", pK_ClientSyncJobs);
            relationalModel.Tables.Add(("ClientSyncJobs", null), clientSyncJobsTable);
            // The last entity's table mapping. After its two column mappings, every table and
            // column in the model has been mapped.
            var persistedClientSyncJobTablesTableMapping = new TableMapping(persistedClientSyncJob, clientSyncJobsTable, true);
            clientSyncJobsTable.AddTypeMapping(persistedClientSyncJobTablesTableMapping, false);
            persistedClientSyncJobTableMappings.Add(persistedClientSyncJobTablesTableMapping);
            RelationalModel.CreateColumnMapping(idColumn8, persistedClientSyncJob.FindProperty("Id")!, persistedClientSyncJobTablesTableMapping);
            RelationalModel.CreateColumnMapping(dataColumn, persistedClientSyncJob.FindProperty("Data")!, persistedClientSyncJobTablesTableMapping);
            // Freezes the relational model and returns it, so Initialize can store it. After this,
            // no tables, columns or mappings can be added to it.
            return relationalModel.MakeReadOnly();
        }
    }
}
