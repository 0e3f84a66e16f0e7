using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IPGeolocation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Rebus.Auditing.Messages;
using Rebus.Persistence.InMem;
using Rebus.Subscriptions;
using Rebus.Routing.TransportMessages;
using Rebus.Bus;
using Rebus.Workers;
using Rebus.Workers.ThreadPoolBased;
using WelreLio.Core.Model;
using WelreLio.Core.Model.Transient;
using WelreLio.Core.Response;
using WelreLio.Sys;
using WelreLio.Core.Data;
using ICSharpCode.SharpZipLib.Tar;
using Humanizer;
using Rebus.Pipeline.Receive;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Rebus.Sagas;

namespace WelreLio.Core;

public partial class BrainLogic
{
	/// <summary>
	/// Builds a clipboard bundle from the given thought ids, or from every thought not returned by
	/// GetForgottenThoughtsAsync when the list is null. Thoughts are split into waves, one per
	/// connected group reached through links among the selected ids.
	/// </summary>
	public async Task<GenericResponse<ThoughtClipboardBundle>> GetThoughtClipboardBundleAsync( IEnumerable<Guid> thoughtIdList, AccessContext accessContext, bool onlyTagAndTypeLinks = false )
	{
		var bundle = new ThoughtClipboardBundle();
		bundle.OrderedThoughtIdList = thoughtIdList;
		bundle.SourceAccessContext = accessContext;

		HashSet<Guid>? thoughtIds = null;

		if ( thoughtIdList != null )
		{
			thoughtIds = new HashSet<Guid>( thoughtIdList );
		}

		if ( thoughtIds == null )
		{
			// Get all thoughts (StubThoughts and ActualThoughts)
			HashSet<Guid> forgottenThoughtIds = await this.GetForgottenThoughtsAsync( accessContext );
			thoughtIds = await this.GetThoughtsExcludeAsync( accessContext, forgottenThoughtIds ); 
		}

		
		HashSet<Guid> thoughtIdsToProcess = new( thoughtIds );
	
		List<Link>? subTagLinks = null;
		KeyedTreeNode<Link, Guid>? linkRootNode = null;
		List<Link>? typeOfLinks = null;
		KeyedTreeNode<Thought, Guid>? tagRootNode = null;
		KeyedTreeNode<Thought, Guid>? typeRootNode = null;

		Dictionary<Guid, Dictionary<Guid, Thought>> wavefrontThoughts = []; //Indexed by wave id
		Queue<Guid> wavefrontQueue = []; 


		ThoughtListResponse thoughtListResponse = await this.GetThoughtsAsync( accessContext, thoughtIds, loadTags: true, loadLinkTypes: false ).ConfigureAwait( false );
		

		thoughtListResponse.IsSuccess();

		// Ordered newest first, so each new wave is seeded from the most recently activated
		// thought still waiting.
		var firstLevelThoughts = thoughtListResponse.Thoughts
			.Where( t => t.Kind == ThoughtKind.Normal )
			.OrderByDescending( t => t.ActivationDateTime )
			.ToList();


		Guid newWaveId = Guid.Empty;
		//Process
		while ( wavefrontQueue.Count > 0 || thoughtIdsToProcess.Count > 0 )
		{
			//Wave manipulation logic
			Guid thoughtId;

			if (wavefrontQueue.Count > 0)
			{
				// Dequeue from the wavefront queue
				thoughtId = wavefrontQueue.Dequeue();
			}
			else
			{
				//New wave
				var latestFirstLevelThought = firstLevelThoughts.FirstOrDefault( t => thoughtIdsToProcess.Contains( t.Id ) );

				if ( latestFirstLevelThought == null )
				{
					//Take any other remaining thought
					thoughtId = thoughtIdsToProcess.First();
				} else
				{
					thoughtId = latestFirstLevelThought.Id;
				}

				newWaveId = Guid.NewGuid();
				wavefrontThoughts.Add( newWaveId, [] );
			}

			var thought = thoughtListResponse.Thoughts.SingleOrDefault( t => t.Id == thoughtId );
		
			// The id is removed even when no thought was loaded for it, so ids without a loaded
			// thought are consumed without joining a wave.
			thoughtIdsToProcess.Remove( thoughtId ); //Mark as processed

			if (thought == null)
				continue;

			// newWaveId is always set before this line runs, because the queue is empty on the
			// first pass, which forces the new-wave branch.
			wavefrontThoughts[newWaveId].Add( thoughtId, thought );

			ThoughtGraphResponse graph = await this.GetThoughtGraphAsync( accessContext, thought.Id, loadTags: false, loadType: true,
				onlyTagAndTypeLinks: false , loadAttachments: false ).ConfigureAwait( false );

			graph.IsSuccess();

			var graphData = graph.Data;

			var linkTypeIdsOfSelectedGraph = new HashSet<Guid>();

			foreach ( var link in graphData.Links.Where( l => onlyTagAndTypeLinks == false ||
						l.Meaning == LinkMeaning.HasTag || l.Meaning == LinkMeaning.SubTagOf ||
						l.Meaning == LinkMeaning.InstanceOf || l.Meaning == LinkMeaning.TypeOf ) )
			{
				//first level thoughts
				bool addedNewLink = bundle.Links.Add( link );

				// Only links not already in the bundle can enqueue a neighbour, so a link shared
				// by two thoughts adds its far end once.
				if ( addedNewLink )
				{
					//Check the link on the other sides of the link
					if ( link.ThoughtIdA == thought.Id &&
						thoughtIds.Contains( link.ThoughtIdB ) &&
						!wavefrontThoughts[newWaveId].ContainsKey( link.ThoughtIdB ) &&
						wavefrontQueue.Contains( link.ThoughtIdB ) == false )
					{
						wavefrontQueue.Enqueue( link.ThoughtIdB );
					}
					else if ( link.ThoughtIdB == thought.Id &&
						thoughtIds.Contains( link.ThoughtIdA ) &&
						!wavefrontThoughts[newWaveId].ContainsKey( link.ThoughtIdA ) &&
						wavefrontQueue.Contains( link.ThoughtIdA ) == false )
					{
						wavefrontQueue.Enqueue( link.ThoughtIdA );
					}

					{

						if ( link.TypeId != null && link.TypeId != Guid.Empty )
						{
							linkTypeIdsOfSelectedGraph.Add( link.TypeId.Value ); //Tag Link 
						}
					}
				}
			}

			foreach ( Thought tag in graphData.Tags ) //HasTag tags (not direct tags) of the thought
			{
				bundle.TypesAndTags.Add( tag ); //Added

				if ( tagRootNode == null )
				{
					// The tag tree and SubTagOf links are loaded once, lazily, and reused for
					// every later thought and wave.
					var tagTreeResponse = await GetThoughtTreeAsync( accessContext, ThoughtKind.Tag );
					tagTreeResponse.IsSuccess();
					tagRootNode = tagTreeResponse.Item;
				}

				if ( subTagLinks == null )
				{
					await using var repositorySet = brainDataConnectionManager.GetConnection( accessContext, "GetThoughtClipboardBundleAsync" );
					subTagLinks = await repositorySet.GetLinksByMeaningAsync( LinkMeaning.SubTagOf );
				}

				//Loop the ancestors of the tag and 
				foreach(KeyedTreeNode<Thought,Guid> ancestor in tagRootNode.FindDescendent(tag.Id).GetAllAncestors())
				{
					// The tree root carries no Item, so it is skipped when walking ancestors.
					if( ancestor.Item == null )
						continue; //Skip the root node

					// Every SubTagOf link whose A side is the ancestor is copied, so the bundle
					// keeps the hierarchy above each tag.
					foreach(Link link in subTagLinks.FindAll( l => l.ThoughtIdA == ancestor.Item.Id )) //Where the SubTag is the ancestor - "Containing" case
					{
						bundle.Links.Add( link );
					}

					bundle.TypesAndTags.Add( ancestor.Item );
				}
			}
			
			if (graphData.Type != null) // Type of the thought
			{
				bundle.TypesAndTags.Add( graphData.Type );

				// The type tree and TypeOf links are fetched at most once, the same way as the tag
				// tree.
				if ( typeRootNode == null )
				{
					var typeTreeResponse = await GetThoughtTreeAsync( accessContext, ThoughtKind.Type );
					typeTreeResponse.IsSuccess();
					typeRootNode = typeTreeResponse.Item;
				}

				if ( typeOfLinks == null )
				{
					await using var repositorySet = brainDataConnectionManager.GetConnection( accessContext, "GetThoughtClipboardBundleAsync" );
					typeOfLinks = await repositorySet.GetLinksByMeaningAsync( LinkMeaning.TypeOf );
				}

				//Loop the ancestors of the type
				foreach ( KeyedTreeNode<Thought, Guid> ancestor in typeRootNode.FindDescendent(graphData.Type.Id).GetAllAncestors() )
				{
					if ( ancestor.Item == null )
						continue; //Skip the root node

					foreach ( Link link in typeOfLinks.FindAll( l => l.ThoughtIdA == ancestor.Item.Id ) ) //Where the SubTag is the ancestor - "Containing" case
					{
						bundle.Links.Add( link );
					}

					bundle.TypesAndTags.Add( ancestor.Item );
				}
			}

			//If there are link types in the first level graph selection
			if ( linkTypeIdsOfSelectedGraph.Count > 0 )
			{
				// The link type tree is only loaded once some processed thought has a link
				// carrying a TypeId.
				if ( linkRootNode == null )
				{
					var linkTypeTreeResponse = await GetLinkTypeTreeAsync( accessContext );
					linkTypeTreeResponse.IsSuccess();
					linkRootNode = linkTypeTreeResponse.Item;
				}

				foreach ( var linkId in linkTypeIdsOfSelectedGraph ) //For all the link type ids
				{
					//Turn the linkTypeId (the Link) into a KeyedTreeNode that exists in linkRootNode
					KeyedTreeNode<Link, Guid>? linkKeyedTreeNode = linkRootNode.FindDescendent( linkId );

					// Link type ids not found in the tree are skipped without an error.
					if( linkKeyedTreeNode != null){
						bundle.LinkTypes.Add( linkKeyedTreeNode.Item ); //Add the actual link type
						//Get the all ancestors of the KeyedTreeNode
						foreach ( var ancestor in linkKeyedTreeNode.GetAllAncestors() )
						{
							if( ancestor.Item == null )
								continue; //Skip the root node
							bundle.LinkTypes.Add( ancestor.Item ); //Marked 
						}
					}
				}
			}

			//Attachment
			var attachments = await this.GetAllAttachmentsAsync( accessContext, thought.Id, Attachment.EntityType.Thought ).ConfigureAwait( false );

			// A failed attachment lookup aborts the whole bundle, and everything gathered so far
			// is discarded.
			if ( attachments.HasErrors() )
				return GenericResponse<ThoughtClipboardBundle>.CreateError( attachments.Errors );

			foreach ( var attachment in attachments.Data.Attachments )
			{
				bundle.Attachments.Add( attachment );
			}


		}


		//Post operations
		//Remove all the typesAndTags that are already in the Links or LinkTypes
		bundle.TypesAndTags.RemoveWhere( t => bundle.Links.Any( l => l.ThoughtIdA == t.Id || l.ThoughtIdB == t.Id ) ||
		bundle.LinkTypes.Any( lt => lt.ThoughtIdA == t.Id || lt.ThoughtIdB == t.Id ) );

		//Do overall analysis (all waves) for attachments

		var thoughtIdsOfThoughtsInvolved = new HashSet<Guid>();
		// Holds thought ids and link ids together. A Guid that appears as both is looked up only
		// once, as a Thought.
		var ids = new HashSet<Guid>();

		//All bundle.TypesAndTags are thoughts
		thoughtIdsOfThoughtsInvolved.UnionWith( bundle.TypesAndTags.Select( t => t.Id ) );
		ids.UnionWith( thoughtIdsOfThoughtsInvolved );

		//Everything in Links - but only add the Id.
		ids.UnionWith( bundle.Links.Select( l => l.Id ) );

		//Everything in LinkTypes - but only add the Id.
		ids.UnionWith( bundle.LinkTypes.Select( l => l.Id ) );

		foreach (var id in ids)
		{		
			// Ids from TypesAndTags are looked up as Thought attachments. Link and link type ids
			// are looked up as BrainEntity attachments.
			Attachment.EntityType entityType = thoughtIdsOfThoughtsInvolved.Contains( id ) ? 
				Attachment.EntityType.Thought : 
				Attachment.EntityType.Link;
			
			var attachments = await this.GetAllAttachmentsAsync( accessContext, id, entityType ).ConfigureAwait( false );

			if ( attachments.HasErrors() )
				return GenericResponse<ThoughtClipboardBundle>.CreateError( attachments.Errors );

			foreach ( var attachment in attachments.Data.Attachments )
			{
				bundle.Attachments.Add( attachment );
			}
		}

		//Return
		//Group the wavefrontThoughts into one HashSet<Thought> per wave
		foreach ( KeyValuePair<Guid, Dictionary<Guid, Thought>> kvpDicThoughts in wavefrontThoughts )
		{
			// Each wave becomes one set of thoughts. Wave ids are not carried into the bundle.
			HashSet<Thought> hashSetThoughts = [];

			foreach (KeyValuePair<Guid,Thought> thought in kvpDicThoughts.Value)
			{
				hashSetThoughts.Add( thought.Value );
			}

			bundle.ThoughtGroups.Add( hashSetThoughts );
		}

		return GenericResponse<ThoughtClipboardBundle>.CreateSuccess( bundle );
	}
}
