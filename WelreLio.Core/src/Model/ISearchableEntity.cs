/*
 * Read-only id, brain, kind and names an entity exposes for search matching and sorting.
 */
using System;

namespace WelreLio.Core.Model;

public interface ISearchableEntity {

    Guid Id { get; }

    Guid BrainId { get; }

    EntityType SearchableEntityType { get; }

    string NameForSearch { get; }

    string NameForSearchSort { get; }

}
