/*
 * Holds one link as placed in a layout: its two endpoint reps and their ids, the gate side at each
 * end, the relation, and display flags. Layout.LayoutLinks uses the full constructor with gates
 * already computed. SetGateLocation asks the owning layout to recompute the gates for a given
 * relation and far end.
 */
using System;
using SkiaSharp;
using WelreLio.Core.Model;

namespace WelreLio.Client.ShadowPlex;

public class LinkRep
{
    public Guid linkId;
    public GateLocation gateA;
    public GateLocation gateB;
    public LinkRelation linkDirection;
    public Guid taId;
    public Guid tbId;

    public ThoughtRep ThoughtRepA { get; protected set; }

    public ThoughtRep ThoughtRepB { get; protected set; }
    public bool IsSecondaryLink { get; set; }

    public Link Link { get; private set; }

    public bool Slack;
    public float Slackness;
    public bool isLinkless;
    /// <summary>
    /// The layout whose ComputeLinkGates SetGateLocation calls; only the full constructor sets it.
    /// </summary>
    protected Layout parentLayout;


    private float opacity = 1.0f;
    public WelreLio.Core.BrainSettings.ColorSettings colors = new WelreLio.Core.BrainSettings.ColorSettings();

    /// <summary>
    /// Writes straight into gateA and gateB; thoughtB is used only for the calculation, and
    /// ThoughtRepB itself is not changed.
    /// </summary>
    public void SetGateLocation(LinkRelation dir, ThoughtRep thoughtB)
    {
        parentLayout.ComputeLinkGates(ThoughtRepA, thoughtB, dir, out gateA, out gateB);
    }

    /// <summary>
    /// Sets only Link; reps, ids and parentLayout stay unset.
    /// </summary>
    public LinkRep(Link link)
    {
        Link = link;
    }

    /// <summary>
    /// Takes linkId from the given link and stores what link.CreateCopy() returns; with a null link
    /// both stay unset. ta and tb must not be null, since their thought ids are read.
    /// </summary>
    public LinkRep(Link link, GateLocation gateA, GateLocation gateB, LinkRelation linkDir, ThoughtRep ta, ThoughtRep tb, Layout parentLayout)
    {
        if (link != null)
        {
            this.linkId = link.Id;
            Link = link.CreateCopy();
        }

        ThoughtRepA = ta;
        ThoughtRepB = tb;
        this.taId = ta.Thought.Id;
        this.tbId = tb.Thought.Id;

        this.gateA = gateA;
        this.gateB = gateB;
        this.linkDirection = linkDir;

        this.parentLayout = parentLayout;
    }

    /// <summary>
    /// Keeps taId in step with the new rep.
    /// </summary>
    public void SetThoughtRepA(ThoughtRep tr)
    {
        ThoughtRepA = tr;
        taId = tr.Thought.Id;
    }

    public void SetThoughtRepB(ThoughtRep tr)
    {
        ThoughtRepB = tr;
        tbId = tr.Thought.Id;
    }
    public enum GateLocation
    {
        /// <summary>
        /// First member, so it is the default value of a GateLocation.
        /// </summary>
        Uninitialized,
        North,
        South,
        East,
        West
    }

    public enum DisplayStyle
    {
        Normal,
        Highlighted
    }
}
