using System;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Api;

namespace VulcanShared.Model.Orion
{
    /// <summary>
    /// Flat copy of a brain accessor for the client. AccessType stays an enum here, unlike the int
    /// fields of the other DTOs.
    /// </summary>
    public class BrainAccessorDto
    {
        /// <summary>
        /// Gets or sets the AccessorId.
        /// </summary>
        public Guid AccessorId { get; set; }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the IsOrganizationUser.
        /// </summary>
        public bool IsOrganizationUser { get; set; }

        /// <summary>
        /// Gets or sets the IsPending.
        /// </summary>
        public bool IsPending { get; set; }

        /// <summary>
        /// Gets or sets the AccessType.
        /// </summary>
        public AccessType AccessType { get; set; }

        /// <summary>
        /// Converts a BrainAccessor to BrainAccessorDto
        /// </summary>
        /// <param name="a">The BrainAccessor to convert.</param>
        /// <returns>The resulting BrainAccessorDto.</returns>
        public static BrainAccessorDto FromBrainAccessor(BrainAccessor a)
        {
            // A straight field copy with no fallbacks, so a null Name on the accessor stays null.
            return new BrainAccessorDto()
            {
                AccessorId = a.AccessorId,
                Name = a.Name,
                IsOrganizationUser = a.IsOrganizationUser,
                IsPending = a.IsPending,
                AccessType = a.AccessType
            };
        }
    }
}
