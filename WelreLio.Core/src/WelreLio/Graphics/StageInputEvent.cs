/*
 * Records one input gesture: where, when and on which tag it started, where it is now, and whether
 * it was released or long-pressed. Location and time deltas are derived from the start and current
 * values. The copy constructor keeps only the starting side, so the copy can be given a new
 * current tag and position. FullCopy also copies the current side, Released and Payload.
 */
using System;
using System.Collections.Generic;
using CoreFx.System.Drawing;
using WelreLio.Graphics.Interactions;
using WelreLio.Core.Model;

namespace WelreLio.Graphics
{
    public class StageInputEvent
    {
        public Provenance Provenance;
        public Modality Modality;
        public PointF StartLocation, CurLocation;
        public DateTime StartTime, CurTime;
        public object StartTag, CurTag;
        public object Payload;
        public bool Released, LongPressed;

        public PointF EndLocation
        {
            get { return CurLocation; }
        }

        public PointF DeltaLocation
        {
            // Current minus start: start (10,20) and current (15,12) give (5,-8).
            get { return new PointF(CurLocation.X - StartLocation.X, CurLocation.Y - StartLocation.Y); }
        }

        public double DeltaTimeMS
        {
            get { return CurTime.Subtract(StartTime).TotalMilliseconds; }
        }

        public override string ToString()
        {
            // Prints the type names of the tags, not the tags themselves.
            return "[SIE: " + Modality + " " + (StartTag == null ? "null": StartTag.GetType().ToString()) 
                + "/" + (CurTag == null ? "null" : CurTag.GetType().ToString()) + " -- "
                + DeltaTimeMS + ": " + Released + " -- " + CurLocation.X + "," + CurLocation.Y + " // "
				+ StartLocation.X+","+StartLocation.Y+"]";
        }

        /// <summary>
        /// Copies just enough for some destructive changes to the current tag only, performs a shallow copy.
        /// </summary>
        public StageInputEvent(StageInputEvent other)
        {
            // A null source leaves every field at its default.
            if (other == null) return;

            StartLocation = other.StartLocation;
            StartTag = other.StartTag;
            StartTime = other.StartTime;
            Modality = other.Modality;
            LongPressed = other.LongPressed;
            Provenance = other.Provenance;
        }

        public static StageInputEvent FullCopy(StageInputEvent other)
        {
            var newEvent = new StageInputEvent(other);

            newEvent.CurTag = other.CurTag;
            newEvent.CurTime = other.CurTime;
            newEvent.Released = other.Released;
            newEvent.CurLocation = other.CurLocation;
            newEvent.Payload = other.Payload;

            // Neither kind of copy carries PayloadDispositionDict or
            // HasBeenEnqueuedDuringAnimation.
            return newEvent;
        }

        public bool HasBeenEnqueuedDuringAnimation { get; set; }

        public StageInputEvent()
        {
        }

        public Dictionary<string, AttachmentDisposition> PayloadDispositionDict { get; set; }
    }
}
