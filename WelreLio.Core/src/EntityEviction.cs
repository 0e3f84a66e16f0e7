using WelreLio.Core.Model.Dto;
using System;

namespace WelreLio.Core
{
    // This holds the id of an entity to evict, along with whether to delete
    // the entity.
    public struct EntityEviction
    {
        public Guid Id { get; }
        public bool Delete { get; }

        /// <summary>Whether a link now has a note, set when a notes-only change touches a link; null when not known.</summary>
        public bool? NoteExists { get; }

        public EntityEviction(Guid id, bool delete = false, bool? noteExists = null) {
            Id = id;
            Delete = delete;
            NoteExists = noteExists;
        }


        public static EntityEviction FromEntityEvictionDto(EvictorDto.EntityEvictionDto e) =>
            new EntityEviction(e.Id, e.Delete);

        /// <summary>
        /// The cast throws for null or for objects of another type instead of returning false.
        /// </summary>
        public override bool Equals(object obj) => Id == ((EntityEviction)obj).Id;

        public override int GetHashCode() => Id.GetHashCode();
    }
}
