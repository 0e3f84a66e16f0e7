using System.Collections.Generic;
using System.Runtime.Serialization;
using WelreLio.Core.Model;

namespace WelreLio.Core.Response;

/// <summary>
/// Returns entities behind the ISearchableEntity interface under the serialized name "data", built
/// from a list or from one entity.
/// </summary>
public class SearchableEntityListResponse : Response<SearchableEntityListResponse>
{
    [DataMember(Name = "data")]
    public List<ISearchableEntity> SearchableEntities { get; set; }

    /// <summary>
    /// Leaves SearchableEntities null; the list factory sets it through the initializer.
    /// </summary>
    public SearchableEntityListResponse()
    {
    }

    /// <summary>
    /// Wraps one entity in a new one-item list, and CreateSuccess(ISearchableEntity) relies on this
    /// constructor.
    /// </summary>
    public SearchableEntityListResponse(ISearchableEntity searchableEntity)
    {
        SearchableEntities = new List<ISearchableEntity>();
        SearchableEntities.Add(searchableEntity);
    }

    public static SearchableEntityListResponse CreateSuccess(List<ISearchableEntity> searchableEntity)
    {
        return new SearchableEntityListResponse
        {
            SearchableEntities = searchableEntity
        };
    }

    public static SearchableEntityListResponse CreateSuccess(ISearchableEntity searchableEntity)
    {
        return new SearchableEntityListResponse(searchableEntity);
    }
}
