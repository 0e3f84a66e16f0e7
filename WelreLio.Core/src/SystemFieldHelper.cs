using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using WelreLio.Core.Model;
using WelreLio.Sys;

namespace WelreLio.Core
{
    /// <summary>
    /// Builds reserved field definitions whose id, name and dates depend only on welrelio id, so
    /// every call yields an identical definition.
    /// </summary>
    public static class SystemFieldHelper
    {
        private static readonly DateTime SYSTEM_FIELD_EPOCH = new DateTime(2018, 10, 29, 0, 0, 0, DateTimeKind.Utc); // this won't ever change, so if our data change, we rebuild our system fields with a new datetime

        /// <summary>
        /// Flat table of triples (enum value, name suffix, data type); an entry's position must
        /// equal its enum's integer value.
        /// </summary>
        private static readonly object[] systemFieldDefinitionData = new object[] {
            SystemFieldEnum.ThoughtTypeIsHidden, "thought-type-is-hidden", FieldDataType.Integer
        };

        public enum SystemFieldEnum
        {
            ThoughtTypeIsHidden
        }

        public static FieldDefinition GetSystemFieldDefinition(Guid brainId, SystemFieldEnum systemFieldEnum)
        {
            int systemFieldIndex = (int)systemFieldEnum;
            Guid id = SystemFieldHelper.GetSystemFieldDefinitionId(brainId, systemFieldEnum);
            // Index arithmetic: ThoughtTypeIsHidden is 0, so the name is at slot 1 and the type at
            // slot 2, giving "systemField.thought-type-is-hidden".
            string name = "systemField." + (string)systemFieldDefinitionData[systemFieldIndex * 3 + 1];
            FieldDataType dataType = (FieldDataType)systemFieldDefinitionData[systemFieldIndex * 3 + 2];

            return new FieldDefinition
            {
                Id = id,
                BrainId = brainId,
                CreationDateTime = SYSTEM_FIELD_EPOCH,
                ModificationDateTime = SYSTEM_FIELD_EPOCH,
                DataType = dataType,
                Name = name
            };
        }

        /// <summary>
        /// Id is derived from welrelio id and field name, so renaming an entry changes its id.
        /// </summary>
        public static Guid GetSystemFieldDefinitionId(Guid brainId, SystemFieldEnum systemFieldEnum)
        {
            int systemFieldIndex = (int)systemFieldEnum;

            // Guards the table layout; an enum added without its triple, or out of order, throws
            // here instead of reading another field's data.
            if ((SystemFieldEnum)systemFieldDefinitionData[systemFieldIndex * 3] != systemFieldEnum)
            {
                throw new Exception("systemFieldDefinitionData is corrupt");
            }

            string name = "systemField." + (string)systemFieldDefinitionData[systemFieldIndex * 3 + 1];
            return GuidUtility.Create(brainId, name);
        }
    }
}
