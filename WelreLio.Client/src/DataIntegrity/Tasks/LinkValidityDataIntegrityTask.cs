/*
 * Checks a single link of kind Normal in stages and, at the end, takes at most one action: it
 * deletes the link and inserts a tombstone, saves a corrected meaning, or deletes the link after
 * merging it into another link. A link is invalid when it joins a thought to itself, or when one
 * of its thoughts is missing (HasTag and HasEvent links are exempt). A TypeOf or InstanceOf link
 * is also invalid when thought B's TypeId does not name thought A. A valid link that has a live
 * duplicate between the same two thoughts is merged into it. Otherwise the link is reloaded and
 * its meaning is matched against the kinds of its two thoughts. Links of any other kind pass
 * through unchanged.
 */
namespace WelreLio.Client.DataIntegrity.Tasks;

using WelreLio.Core;
using WelreLio.Core.Model;

using WelreLio.Sys.Logging;

/// <summary>
/// Checks for links that connect or reference invalid items or which are invalid in any other way
/// </summary>
public sealed class LinkValidityDataIntegrityTask : EntityDataIntegrityTask<Link>
{
    private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Core.DataIntegrity.Tasks.LinkValidityDataIntegrityTask");
    /// <summary>
    /// Used only to resolve a DesktopBrainContext when a duplicate link has to be merged.
    /// </summary>
    private readonly IDependencyResolver dependencyResolver;
    /// <summary>
    /// Passed through to ThoughtMergeHelper.MergeLinksAsync when a link is merged.
    /// </summary>
    private readonly BrainLogic brainLogic;

    /// <summary>
    /// Constructs a new <see cref="LinkValidityDataIntegrityTask"/>
    /// </summary>
    /// <param name="brainLogic">Brain logic service</param>
    /// <param name="dependencyResolver">Dependency resolver for accessing services needed for thought merging</param>
    public LinkValidityDataIntegrityTask(BrainLogic brainLogic, IDependencyResolver dependencyResolver)
    {
        this.dependencyResolver = dependencyResolver;
        this.brainLogic = brainLogic;
    }

    /// <inheritdoc />
    public override async Task ProcessAsync(DataIntegrityRunContext runContext, Link link)
    {
        // These flags choose the closing action at the end of the method. They are tested in the
        // order invalid, meaning updated, merged. Once a link is invalid, the later checks are
        // skipped. A merged link skips the meaning check, so at most one flag ends up true.
        var isInvalid = false;
        var linkMeaningWasUpdated = false;
        var linkWasMerged = false;

        // Validate link based on its kind and meaning
        if (link.Kind == LinkKind.Normal)
        {
            // Check if thoughtA and thoughtB are the same
            if (!isInvalid && link.ThoughtIdA == link.ThoughtIdB)
            {
                isInvalid = true;
                logger.Warn($"Link {link.Id} with meaning {link.Meaning} connects thought {link.ThoughtIdA} to itself. It will be deleted.");
                // Only the thought is registered with the evictor at this point; the link itself
                // is deleted in the closing step.
                runContext.Evictor.WithThoughts(link.ThoughtIdA);
            }

            // Check if one or both thoughts which the link connects don't exist
            if (!isInvalid)
            {
                // A self-link has already been handled above, so this set holds two distinct ids,
                // and a result count of 2 means both thoughts exist.
                var thoughtIds = new HashSet<Guid>
                {
                    link.ThoughtIdA, link.ThoughtIdB
                };
                var thoughts = await runContext.DataConnection.GetThoughtsAsync(thoughtIds);
                var thoughtA = thoughts.Any(t => t.Id == link.ThoughtIdA);
                var thoughtB = thoughts.Any(t => t.Id == link.ThoughtIdB);
                // A count other than 2 means at least one thought is missing. HasTag and HasEvent
                // links are exempt. For example, a HasTag link where only thought A exists (count
                // 1) matches neither branch, stays valid, and goes on to the duplicate check.
                if (thoughts.Count != 2 && link.Meaning != LinkMeaning.HasTag && link.Meaning != LinkMeaning.HasEvent)
                {
                    isInvalid = true;
                    logger.Warn($"Link {link.Id} with meaning {link.Meaning} connects one or more thoughts that do not exist. It will be deleted. IdA: {link.ThoughtIdA} exists: {thoughtA} IbB: {link.ThoughtIdB} exists: {thoughtB}");
                    // Reaching this branch with thought B present means thought A is the missing
                    // one. If B's TypeId still names A, it is cleared and B is saved. The thought
                    // and the type list are then registered with the evictor.
                    if (link.Meaning == LinkMeaning.TypeOf && thoughtB)
                    {
                        var typeThought = thoughts.Single(t => t.Id == link.ThoughtIdB);
                        if (typeThought.TypeId == link.ThoughtIdA)
                        {
                            logger.Warn($"Thought {link.ThoughtIdA} ({typeThought.Name}) had an invalid supertype {link.ThoughtIdA}. Its supertype will be set to null.");
                            typeThought.TypeId = null;
                            runContext.DataConnection.UpdateSyncable(typeThought);
                            runContext.Evictor.WithThoughts(typeThought.Id);
                            runContext.Evictor.WithTypesRefresh();
                        }
                    }
                }
                else if (thoughts.Count == 2)
                {
                    // For TypeOf and InstanceOf links, thought B must carry thought A's id as its
                    // TypeId. For example, a link with ThoughtIdA = T1 to a B whose TypeId is T2
                    // is marked invalid and later deleted.
                    if ((link.Meaning == LinkMeaning.TypeOf || link.Meaning == LinkMeaning.InstanceOf) && thoughtA && thoughtB)
                    {
                        var typeThought = thoughts.Single(t => t.Id == link.ThoughtIdB);
                        if (typeThought.TypeId != link.ThoughtIdA)
                        {
                            isInvalid = true;
                            logger.Warn($"Link {link.Id} with meaning {link.Meaning} connects a Thought to a Type but the Type Id does not match. It will be deleted. TypeIdB: {typeThought.TypeId} does not match IdA: {link.ThoughtIdA}");
                        }
                    }
                }
            }

            // Check for duplicates. These are duplicate links that connect two thoughtA and thoughtB. They will be merged.
            if (!isInvalid)
            {
                // Links that the data connection reports as deleted are dropped from the list. An
                // example is a link that was merged and deleted earlier in the same run. Dropping
                // them means a pair left with one live link is not treated as duplicated.
                var duplicateLinks = await runContext.DataConnection.GetLinksBetweenThoughtsAsync(link.ThoughtIdA, link.ThoughtIdB);
                duplicateLinks.RemoveAll(l => runContext.DataConnection.IsDeleted<Link>(l.Id));
                if (duplicateLinks.Count > 1)
                {
                    var linkIds = duplicateLinks.Select(l => l.Id).ToList();
                    // The merge target is the first listed link other than this one. This link is
                    // the one merged away and then deleted in the closing step.
                    var destLinkId = linkIds.FirstOrDefault(i => i != link.Id);
                    logger.Warn($"Two or more links exist between thoughtA: {link.ThoughtIdA} and thoughtB: {link.ThoughtIdB}. Link: {link.Id} will be merged into link: {destLinkId}.");

                    // In the code shown, the context is used only by the note callback below. It
                    // is initialised for the run's client and brain, and the using declaration
                    // disposes it when this block ends.
                    using var brainContext = dependencyResolver.Resolve<DesktopBrainContext>();
                    await brainContext.InitAsync(runContext.ClientId, runContext.Brain, null, false);
                    // Merges this link into destLinkId inside the run's brain transaction. The
                    // callback lets the helper fetch any link's note, by id, in Markdown format.
                    await ThoughtMergeHelper.MergeLinksAsync(
                        brainLogic,
                        runContext.BrainTransaction,
                        link.Id, destLinkId, false, async (Guid linkId) =>
                        {
                            var note = await brainContext.GetNoteInMarkdownFormatAsync(linkId);
                            return note;
                        });
                    // Setting this flag skips the meaning check and leads to the
                    // delete-and-tombstone step at the end.
                    linkWasMerged = true;
                }
            }
            
            // Validate meaning
            if (!isInvalid && !linkWasMerged)
            {
                // From here on, the local variable refers to the reloaded object. Meaning changes,
                // the final UpdateSyncable call and the eviction all apply to that object, not to
                // the instance passed in.
                link = await runContext.DataConnection.GetAsync<Link>(link.Id);
                var thoughtIds = new HashSet<Guid>
                {
                    link.ThoughtIdA, link.ThoughtIdB
                };
                var thoughts = await runContext.DataConnection.GetThoughtsAsync(thoughtIds);
                var thoughtA = thoughts.FirstOrDefault(t => t.Id == link.ThoughtIdA);
                var thoughtB = thoughts.FirstOrDefault(t => t.Id == link.ThoughtIdB);
                // If either thought is missing, which the earlier checks allow only for HasTag and
                // HasEvent links, the meaning is left unchanged.
                if (thoughtA != null && thoughtB != null)
                {
                    // A TypeOf link is left as it is only when its relation is Parent or Child and
                    // both thoughts are Types. Any other combination enters the block below and is
                    // flagged as updated.
                    if (link.Meaning == LinkMeaning.TypeOf) // Either SubTypeOf or TypeOf
                    {
                        var thoughtAIsType = thoughtA.Kind == ThoughtKind.Type;
                        var thoughtBIsType = thoughtB.Kind == ThoughtKind.Type;
                        if (
                            (link.Relation != LinkRelation.Parent && link.Relation != LinkRelation.Child)
                            || (!thoughtAIsType || !thoughtBIsType)
                        )
                        {
                            // Two Types joined by a Jump relation become a plain Normal link.
                            if (thoughtAIsType && thoughtBIsType && link.Relation == LinkRelation.Jump)
                            {
                                link.Meaning = LinkMeaning.Normal;
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation} connects two Types. Link meaning will be set to Normal.");
                            }
                            else if (!(thoughtAIsType && thoughtBIsType))
                            {
                                // When the two thoughts are not both Types, the new meaning
                                // depends on the relation and on which side is a Type. Child with
                                // A not a Type gives Normal. Child with only A a Type gives
                                // InstanceOf. Parent with A not a Type gives InstanceOf. Parent
                                // with only A a Type gives Normal. Jump gives Normal.
                                if (link.Relation == LinkRelation.Child)
                                {
                                    if  (!thoughtAIsType)
                                    {
                                        link.Meaning = LinkMeaning.Normal;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                                    }
                                    else if (!thoughtBIsType)
                                    {
                                        link.Meaning = LinkMeaning.InstanceOf;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to InstanceOf. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                                    }
                                }
                                else if (link.Relation == LinkRelation.Parent)
                                {
                                    if (!thoughtAIsType)
                                    {
                                        link.Meaning = LinkMeaning.InstanceOf;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to InstanceOf. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                                    }
                                    else if (!thoughtBIsType)
                                    {
                                        link.Meaning = LinkMeaning.Normal;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                                    }
                                }
                                else if (link.Relation == LinkRelation.Jump)
                                {
                                    link.Meaning = LinkMeaning.Normal;
                                    logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                                }
                            }
                            else if (!thoughtAIsType && !thoughtBIsType)
                            {
                                link.Meaning = LinkMeaning.Normal;
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Type. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Type: {thoughtAIsType} IbB: {link.ThoughtIdB} is Type: {thoughtBIsType}");
                            }
                            // This flag is set for every link that entered the outer block,
                            // whichever branch above ran.
                            linkMeaningWasUpdated = true;
                        }
                    }
                    else if (link.Meaning == LinkMeaning.SubTagOf) // Either SubTagOf or HasTag
                    {
                        // Follows the same rules as the TypeOf block, with Tag in place of Type
                        // and HasTag in place of InstanceOf. For example, a Parent link whose
                        // thought A is not a Tag becomes HasTag. A Child link whose A is a Tag and
                        // whose B is not also becomes HasTag.
                        var thoughtAIsTag = thoughtA.Kind == ThoughtKind.Tag;
                        var thoughtBIsTag = thoughtB.Kind == ThoughtKind.Tag;
                        if (
                            (link.Relation != LinkRelation.Parent && link.Relation != LinkRelation.Child)
                            || (!thoughtAIsTag || !thoughtBIsTag)
                        )
                        {
                            if (thoughtAIsTag && thoughtBIsTag && link.Relation == LinkRelation.Jump)
                            {
                                link.Meaning = LinkMeaning.Normal;
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation} connects two Tags. Link meaning will be set to Normal.");
                            }
                            else if (!(thoughtAIsTag && thoughtBIsTag))
                            {
                                if (link.Relation == LinkRelation.Child)
                                {
                                    if  (!thoughtAIsTag)
                                    {
                                        link.Meaning = LinkMeaning.Normal;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                    }
                                    else if (!thoughtBIsTag)
                                    {
                                        link.Meaning = LinkMeaning.HasTag;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to HasTag. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                    }
                                }
                                else if (link.Relation == LinkRelation.Parent)
                                {
                                    if (!thoughtAIsTag)
                                    {
                                        link.Meaning = LinkMeaning.HasTag;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to HasTag. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                    }
                                    else if (!thoughtBIsTag)
                                    {
                                        link.Meaning = LinkMeaning.Normal;
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                    }
                                }
                                else if (link.Relation == LinkRelation.Jump)
                                {
                                    link.Meaning = LinkMeaning.Normal;
                                    logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                }
                            }
                            else if (!thoughtAIsTag && !thoughtBIsTag)
                            {
                                link.Meaning = LinkMeaning.Normal;
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects one or more thoughts that is not a Tag. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                            }
                            linkMeaningWasUpdated = true;
                        }
                    }
                    else if (link.Meaning == LinkMeaning.HasTag)
                    {
                        // HasTag links are resolved by relation first. Jump always becomes Normal.
                        // When thought A is not a Tag, the kinds of A and B choose the new
                        // meaning. Two Tags become SubTagOf. A Tag A with a non-Tag B keeps HasTag
                        // and is not flagged.
                        var thoughtAIsTag = thoughtA.Kind == ThoughtKind.Tag;
                        var thoughtBIsTag = thoughtB.Kind == ThoughtKind.Tag;
                        // A Type parent with a Tag child under HasTag is treated as impossible. It
                        // is logged, and the exception leaves ProcessAsync before any closing step
                        // runs.
                        if (thoughtA.Kind == ThoughtKind.Type && thoughtB.Kind == ThoughtKind.Tag && link.Relation == LinkRelation.Child)
                        {
                            logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a {thoughtA.Kind} Thought to a {thoughtB.Kind} Thought with a Child link - this should not be possible. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                            throw new Exception($"Tag is linked as child of a Type, which should not be possible: Thought A ({thoughtA.Id}) is a Type and Thought B ({thoughtB.Id}) is a Tag");
                        }
                        else
                        {
                            if (link.Relation == LinkRelation.Jump)
                            {
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a {thoughtA.Kind} Thought to a {thoughtB.Kind} Thought with a Jump link. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                link.Meaning = LinkMeaning.Normal;
                                linkMeaningWasUpdated = true;
                            }
                            else if (thoughtA.Kind != ThoughtKind.Tag)
                            {
                                // A Normal A gives Normal. A Type A gives InstanceOf for a Normal
                                // B or TypeOf for a Type B, and in both of those cases B's TypeId
                                // is pointed at A and B is saved. For combinations the switch does
                                // not match, the meaning stays as it is, but the flag below is
                                // still set.
                                switch (thoughtA.Kind)
                                {
                                    case ThoughtKind.Normal:
                                        logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a Normal Thought as Parent to a {thoughtB.Kind} Thought as Child. Link meaning will be set to Normal. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                        link.Meaning = LinkMeaning.Normal;
                                        break;
                                    case ThoughtKind.Type:
                                        if (thoughtB.Kind == ThoughtKind.Normal)
                                        {
                                            logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a Type Thought as Parent to a Normal Thought as Child. Link meaning will be set to InstanceOf. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                            link.Meaning = LinkMeaning.InstanceOf;
                                            // B's TypeId is set to A so that the new InstanceOf or
                                            // TypeOf link matches the type check made above. The
                                            // changed thoughtB is saved here as well.
                                            thoughtB.TypeId = thoughtA.Id;
                                            runContext.DataConnection.UpdateSyncable(thoughtB);
                                        }
                                        else if (thoughtB.Kind == ThoughtKind.Type)
                                        {
                                            logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a Type Thought as Parent to a Type Thought as Child. Link meaning will be set to TypeOf. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                            link.Meaning = LinkMeaning.TypeOf;
                                            thoughtB.TypeId = thoughtA.Id;
                                            runContext.DataConnection.UpdateSyncable(thoughtB);
                                        }

                                        break;
                                }
                                linkMeaningWasUpdated = true;
                            }
                            else if (thoughtB.Kind == ThoughtKind.Tag)
                            {
                                logger.Warn($"Link {link.Id} with meaning {link.Meaning} and relationship {link.Relation}, connects a Tag Thought as Parent to a Tag Thought as Child. Link meaning will be set to SubTagOf. IdA: {link.ThoughtIdA} is Tag: {thoughtAIsTag} IbB: {link.ThoughtIdB} is Tag: {thoughtBIsTag}");
                                // A Tag parent with a Tag child is a sub-tag relation, so the
                                // meaning moves to SubTagOf.
                                link.Meaning = LinkMeaning.SubTagOf;
                                linkMeaningWasUpdated = true;
                            }
                        }
                    }
                }
            }
        }

        if (isInvalid)
        {
            // An invalid link is deleted, and a tombstone created from it is inserted through the
            // same data connection. A general message is added to the run.
            runContext.DataConnection.Delete(link);
            var tombstone = Tombstone.CreateNew(link);
            await runContext.DataConnection.InsertAsync(tombstone);
            runContext.Messages.Add(Localization.GetText("DataIntegrity.LinkValidityDescription"));
        }
        else if (linkMeaningWasUpdated)
        {
            // The new meaning can move the link into or out of type and tag relations. For that
            // reason the link, both of its thoughts, and the type and tag lists are all registered
            // with the evictor.
            runContext.DataConnection.UpdateSyncable(link);
            runContext.Evictor.WithLinks(link.Id);
            runContext.Evictor.WithTypesRefresh();
            runContext.Evictor.WithTagsRefresh();
            runContext.Evictor.WithThoughts(link.ThoughtIdA, link.ThoughtIdB);
            runContext.Messages.Add(Localization.GetText("DataIntegrity.LinkMeaningValidityDescription"));
        }
        else if (linkWasMerged)
        {
            // A merged-away link is deleted and tombstoned like an invalid one. Unlike that
            // branch, its id is also registered with the evictor as a deleted link.
            runContext.DataConnection.Delete(link);
            var tombstone = Tombstone.CreateNew(link);
            await runContext.DataConnection.InsertAsync(tombstone);
            runContext.Evictor.WithDeletedLinks(link.Id);
            runContext.Messages.Add(Localization.GetText("DataIntegrity.LinkMergeDescription"));
        }
    }
}
