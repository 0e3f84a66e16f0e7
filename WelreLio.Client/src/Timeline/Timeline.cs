/*
 * Draws a zoomable horizontal calendar timeline on a Stage: a stack of timescale rows (years,
 * months, days, hours) plus a band of calendar events fetched through the BrainContext. GetX and
 * GetDateTime turn times into x and back, using scale (pixels per day), Position (a day offset)
 * and timeXCenter, and can squeeze night hours. Input arrives through RegisterRawInputEvent and
 * animations advance through ProcessAnimation; both only change state and call NeedsAddToStage, so
 * drawing happens later in AddToStageAsync. That rebuild runs DrawTimescale first, because it sets
 * the rectangles and visible time range that event layout, event drawing and the hover and
 * highlight overlays then use. EventRep places each event in start-time order by looking back at
 * reps already placed, so that order matters; colors, sizes and thresholds live in nested static
 * classes shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Graphics;
using WelreLio.Graphics.Primitives;
using WelreLio.Sys;
using CoreFx.System.Drawing;
using WelreLio.Core.Model.Transient;

namespace WelreLio.Client.Timeline
{
	/// <summary>
	/// Maps time onto x as timeXCenter + (days from now + Position) × scale, with the fractional
	/// day bent when nights are compressed. Example: scale 100, Position 0 and timeXCenter 200 put
	/// this time tomorrow at x 300, and Position 1 moves it back to 200.
	/// </summary>
	public class Timeline : IStageController
	{
        // All the magic numbers
		public class K
		{
            public const int MaxDaysWhereEventsAppear = 455;
            public const int CacheBufferDays = 30;
        }
        /// <summary>
        /// Layout switches read as static fields: AngledText picks 45° event labels and
        /// CompressNight picks the bent time axis in GetX and GetDateTime. Static initializers such
        /// as KS.HorizontalStrokeWidth and EventRep.TextWidth read them once, so changing them
        /// later does not update those values.
        /// </summary>
        private class KO
        {
            public static bool AngledText = true;
            public static bool CompressNight = true;
        }
        
        /// <summary>
        /// Pixel sizes and scale thresholds. Every threshold is compared against scale, which is
        /// pixels per day, so MinScaleForHourNumber at 174 is about 7.25 px per hour and MaxScale
        /// at 4000 about 167 px per hour.
        /// </summary>
        private class KS
        {
            public const float DefaultRowHeight = 12;

            /// <summary>
            /// Row heights are interpolated across scale ranges in DrawTimescale. The year row goes
            /// from 12 px at scale 4 to 0 at scale 15 while the day row goes from 0 to 12 over the
            /// same range. The month row goes from 12 at 75 to 0 at 150 while the hour row grows
            /// from 0 to 12. Within those bands the changes cancel, so the timescale keeps a total
            /// height of 24 px.
            /// </summary>
            public const float YearHeightMin = 0;
            public const float YearHeightMax = MonthHeightMax;
            public const float YearHeightMaxScale = 4;
            public const float YearHeightMinScale = MonthHeightMinScale / 10;

            public const float MonthHeightMin = 0;
            public const float MonthHeightMax = DefaultRowHeight;
            public const float MonthHeightMaxScale = MonthHeightMinScale / 2;
            public const float MonthHeightMinScale = 150;

            public const float DayHeightMax = DefaultRowHeight;
            public const float DayHeightMin = 0;
            public const float DayHeightMaxScale = 15;
            public const float DayHeightMinScale = 4;

            public const float HourHeightMax = DefaultRowHeight;
            public const float HourHeightMin = 0;
            /// <summary>
            /// Zero while nights are compressed. That turns off the top rule and the separator
            /// lines between rows in DrawTimescale, and it removes the room reserved for them above
            /// or below the rows.
            /// </summary>
            public static readonly float HorizontalStrokeWidth = KO.CompressNight ? 0 : 1;
            public const float HourHeightMaxScale = HourHeightMinScale * 2;
            public const float HourHeightMinScale = 75;

            public const float TextHeightPercent = 1;

            public const float ConnectorLineLength = 6;

            public const float TextMargin = 2;

            /// <summary>
            /// EventTextHeight is both the font size of event labels and, with EventTextSpacing
            /// added, the line pitch of the details box (12.8 px per line).
            /// </summary>
            public const float EventTextHeight = 10.799999f;
            public const float EventTextSpacing = 2;
            public const float EventLineHeight = 7;
            public const float EventLineStroke = 2.5f;
            public const float EventLineCapStroke = 5;
            public const float EventLineCapSize = 2.5f;
            public const float EventTextConnectStroke = 1.5f;
            public const float EventTextLineStroke = 0.5f;
            public const float EventTextMargin = 2;
            public const float EventDetailsStrokeWidth = 5;
            public const float EventDetailsMargin = 5;
            public const float MaxEventDetailsWidth = 400;
            
            public const float EventsRectBorderStroke = 0.5f;

            private const float TextHeightReference = 1.1600001f;

            /// <summary>
            /// Between MinScaleForHourNumber and twice that value, hour numbers are drawn at half
            /// height. Day label levels double from MinScaleForDayShort: about 58 px per day for
            /// 'day - weekday', 116 for the abbreviated date and 232 for the full date.
            /// </summary>
            public const float MinScaleForHourNumber = 174.00002f;
            public const float MinScaleForFullSizeHourNumber = MinScaleForHourNumber * 2;
            public const float MinScaleForHourNumberPlus = 464.00003f;
            public const float MinScaleForHourNumberFull = 812.00006f;
            public const float MinScaleForDayNumber = 17.400002f;
            public const float MinScaleForCompressedHourNumber = MinScaleForDayNumber;
            public const float MinScaleForDayShort = 58.000004f;
            public const float MinScaleForDayAbrev = MinScaleForDayShort * 2;
            public const float MinScaleForDayFull = MinScaleForDayShort * 4;
            public const float MinScaleForHourTick = MinScaleForDayShort * 4;
            public const float MinScaleForDayTick = 9.280001f;
            public const float MinScaleForWeekTick = 2.3200002f;
            public const float MinScaleForShortMonthInitial = 0.522f;
            public const float MinScaleForShortMonthName = 1.3920002f;
            public const float MinScaleForFullMonthName = 4.6400003f;
            public const float MinScaleForYearWithMonthName = 5.8f;
            public const float FadeScaleYearWithMonthName = 5f;

            public const float StrokeNow = 1;
            public const float StrokeYear = 1;
            public const float StrokeMonth = 1;
            public const float StrokeWeek = 0.75f;
            public const float StrokeDay = 0.5f;
            public const float StrokeHour = 0.25f;
            public const float HoverStroke = 1;

            /// <summary>
            /// At or below 2.5 px per day, LayoutEventRepsAsync fetches nothing and the events band
            /// stays empty.
            /// </summary>
            public const float MinScaleForEvents = 2.5f;

            /// <summary>
            /// Every zoom path clamps scale to this range. At 0.5 px per day a 1000 px wide view
            /// spans about 2000 days.
            /// </summary>
            public const float MinScale = 0.5f;
            public const float MaxScale = 4000;

            /// <summary>
            /// Width of the strip inside each side of EventsRect where a horizontal drag that is
            /// not panning starts auto-scrolling.
            /// </summary>
            public const float AutoScrollMargin = 50;
        }

        private class KLF
        {
            public static readonly bool LeftJustifyAlways = true;
        }

        /// <summary>
        /// Shared palette that is read at draw time. InverseColors rewrites these statics in place,
        /// so the change reaches every Timeline instance and appears only after the next stage
        /// rebuild.
        /// </summary>
        private class KC
        {
            /// <summary>
            /// Only the listed colors are rewritten: TextWeekend and Now keep their values. A
            /// second call applies the transform again to the already changed values.
            /// </summary>
            public static void InverseColors()
            {
                Background = I(Background);
                Weekend = I(Weekend);
                Text = I(Text);
                TextWeekday = I(TextWeekday);
                LightText = I(LightText);
                TextMonth = I(TextMonth);
                TextYear = I(TextYear);
                Tick = I(Tick);
                Edge = I(Edge);
                Timeline = I(Timeline);
                DayHighlight = I(DayHighlight);
                EventsRectBackground = I(EventsRectBackground);
                EventsRectBorder = I(EventsRectBorder);
                EventLine = I(EventLine);
                EventText = I(EventText);
                EventHighlight = I(EventHighlight);
                EventsDetailsBackground = I(EventsDetailsBackground);
                EventsDetailsOutline = I(EventsDetailsOutline);
                EventsDetailsTitleText = I(EventsDetailsTitleText);
                EventsDetailsText = I(EventsDetailsText);
                HoverLine = I(HoverLine);
                HoverText = I(HoverText);
                HoverBackground = I(HoverBackground);
            }

            private static WelreLio.Graphics.Color I(WelreLio.Graphics.Color color)
            {
                byte alpha = (byte)(255 - color.R);
                byte red = (byte)(255 - color.G);
                byte green = (byte)(255 - color.B);
                return WelreLio.Graphics.Color.FromArgb(color.A, alpha, red, green);
            }

            public static WelreLio.Graphics.Color Background = WelreLio.Graphics.Color.FromArgb(235, 235, 235);
            public static WelreLio.Graphics.Color Weekend = WelreLio.Graphics.Color.FromArgb(192, 192, 192);
            public static WelreLio.Graphics.Color Text = WelreLio.Graphics.Color.Black;
            public static WelreLio.Graphics.Color TextWeekday = WelreLio.Graphics.Color.Black;
            public static WelreLio.Graphics.Color TextWeekend = WelreLio.Graphics.Color.FromArgb(128, 0, 0);
            public static WelreLio.Graphics.Color LightText = WelreLio.Graphics.Color.White;
            public static WelreLio.Graphics.Color TextMonth = WelreLio.Graphics.Color.FromArgb(64, 64, 64);
            public static WelreLio.Graphics.Color TextYear = WelreLio.Graphics.Color.FromArgb(64, 64, 64);
            public static WelreLio.Graphics.Color Tick = WelreLio.Graphics.Color.FromArgb(128, 128, 128);
            public static WelreLio.Graphics.Color Edge = WelreLio.Graphics.Color.Black;
            public static WelreLio.Graphics.Color Timeline = WelreLio.Graphics.Color.Black;
            public static WelreLio.Graphics.Color DayHighlight = WelreLio.Graphics.Color.FromArgb(255, 200, 200);
            public static WelreLio.Graphics.Color Now = WelreLio.Graphics.Color.FromArgb(207, 70, 71);
            public static WelreLio.Graphics.Color EventsRectBackground = WelreLio.Graphics.Color.FromArgb(214, 214, 214);
            public static WelreLio.Graphics.Color EventsRectBorder = WelreLio.Graphics.Color.FromArgb(128, 128, 128);
            public static WelreLio.Graphics.Color EventLine = WelreLio.Graphics.Color.FromArgb(117, 117, 117);
            public static WelreLio.Graphics.Color EventText = WelreLio.Graphics.Color.FromArgb(40, 40, 40);
            public static WelreLio.Graphics.Color EventHighlight = WelreLio.Graphics.Color.FromArgb(255, 255, 255);
            public static WelreLio.Graphics.Color EventsDetailsBackground = WelreLio.Graphics.Color.FromArgb(235, 235, 235);
            public static WelreLio.Graphics.Color EventsDetailsOutline = WelreLio.Graphics.Color.FromArgb(0, 0, 0);
            public static WelreLio.Graphics.Color EventsDetailsTitleText = WelreLio.Graphics.Color.FromArgb(255, 0, 0, 0);
            public static WelreLio.Graphics.Color EventsDetailsText = WelreLio.Graphics.Color.FromArgb(128, 0, 0, 0);
            public static WelreLio.Graphics.Color HoverLine = WelreLio.Graphics.Color.FromArgb(0, 0, 128);
            public static WelreLio.Graphics.Color HoverText = WelreLio.Graphics.Color.FromArgb(0, 0, 90);
            /// <summary>
            /// Same color as EventsRectBackground with alpha 176, used behind hover labels.
            /// </summary>
            public static WelreLio.Graphics.Color HoverBackground = WelreLio.Graphics.Color.FromArgb(176, EventsRectBackground);
        }

        private class KUI
        {
            // Mice and keyboards (keyup/keydown inputs)
            public static readonly float PanPreciseScrollMultiplier = 0.35f;

            // Touch and also mouse-scroll-wheels (mouse-WHEEL, NOT mouse buttons)
            public static readonly float PanScrollWheelMultiplier = 7;
            public static readonly float PinchToZoomMultiplier = 5;

            /// <summary>
            /// Targets for AnimateToEventsHeightMod. A value of 1 gives the events band all the
            /// room available, and 0 shrinks it to DefaultRowHeight (see DrawTimescale).
            /// </summary>
            public static readonly float EventsHeightModFull = 1f;
            public static readonly float EventsHeightModCompact = 0f;
            public static readonly float EventsHeightModAnimationTime = 0.3f;

            /// <summary>
            /// After release, momentum is multiplied by 0.9 every 0.05 s. That is 0.9^20 ≈ 0.12 per
            /// second, so about 88% of the speed is lost each second, and motion stops below 50
            /// px/s.
            /// </summary>
            public static readonly double MomentumFrictionAmount = 0.9;
            public static readonly double MomentumFrictionFrequencySeconds = 0.05;
            public static readonly double MomentumStoppingSpeed = 50;

            /// <summary>
            /// A vertical drag of 20 px doubles (upward) or halves (downward) the scale measured at
            /// poke start.
            /// </summary>
            public static readonly double PixelsToDoubleScale = 20;
            /// <summary>
            /// A poke released within 250 ms without a decided drag counts as a click. A click
            /// within 500 ms of the previous click's end is not reported.
            /// </summary>
            public static readonly int MaxMillisecondsForAClick = 250;
            public static readonly int MaxMillisecondsForADoubleClick = 500;
            public static readonly double MinDragDistance = 5;

            /// <summary>
            /// Auto-scroll speed is 4 px/s for each pixel the pointer is inside the margin, capped
            /// at 1000 px/s in either direction.
            /// </summary>
            public static readonly double AutoScrollFactor = 4;
            public static readonly double AutoScrollMaxPPS = 1000;
        }

		/// <summary>
		/// Set by Init. It is the source of calendar events, thoughts, links and content titles
		/// used during layout and drawing.
		/// </summary>
		private BrainContext brainContext;

		/// <summary>
		/// Rebuilt in start-time order on each stage rebuild. EventRep layout indexes into it by
		/// position, and GetEventX and IsEventVisibleAndAllDay only see events laid out in the last
		/// rebuild.
		/// </summary>
		private List<EventRep> orderedEventReps = new List<EventRep>();

        /// <summary>
        /// Position is clamped so the date at the now anchor stays this many days inside DateTime's
        /// range. That leaves slack for dates computed near the screen edges.
        /// </summary>
        public const int BufferDaysFromMinAndMaxDateTime = 36500;

        /// <summary>
        /// Each animated value (scale, position, events height) uses the same field set: start
        /// value, destination, current value, start time, duration and an active flag. Animate
        /// eases each one from its start to its destination over the duration.
        /// </summary>
        private double startScale = 0;
        private double destScale = 0;
        private double scale = 0;
        private DateTime startScaleTime;
        private double scaleSeconds;
        private bool isScaling = false;

        private double startPosition = 0;
        private double destPosition = 0;
        private double position = 0;
        private DateTime startPositionTime;
        private double positionSeconds;
        private bool isPositioning = false;

        private double minPosition = 0;
        private double maxPosition = 0;

        private double startEventsHeightMod = 0;
        private double destEventsHeightMod = 0;
        private double eventsHeightMod = 0;
        private DateTime startEventsHeightModTime;
        private double eventsHeightModSeconds;
        private bool isEventsHeightModing = false;

        /// <summary>
        /// Region bounds plus a fade: Animate eases highlightRegionAlpha from 1 to 0 over
        /// highlightRegionSeconds.
        /// </summary>
        private DateTime highlightRegionStart;
        private DateTime highlightRegionEnd;
        private DateTime highlightRegionStartTime;
        private bool isHighlightingRegion = false;
        private double highlightRegionSeconds;
        private double highlightRegionAlpha;

        /// <summary>
        /// The x where the current moment sits at Position 0. RelayoutAsync sets it to a quarter of
        /// the stage width.
        /// </summary>
        private float timeXCenter = 0;

        /// <summary>
        /// A local event that does not come from the calendar. LayoutEventRepsAsync appends it to
        /// the fetched list on every rebuild.
        /// </summary>
        private Event placeholderEvent = null;
        /// <summary>
        /// Id and time shift of the event being dragged. The shift is applied to a freshly fetched
        /// copy in each layout, so it never accumulates, and it is committed through
        /// TimelineUiHelper.EventMoved on release.
        /// </summary>
        private Guid? draggedEventId = null;
        private TimeSpan draggedEventOffset = TimeSpan.Zero;

        /// <summary>
        /// Set by NeedsAddToStage and cleared at the end of AddToStageAsync. While it is set,
        /// IsAnimating reports true.
        /// </summary>
        private bool needsAddToStage;

        /// <summary>
        /// Times at x 0 and at the stage width, recomputed by DrawTimescale. They are the event
        /// query range and the range IsVisible tests against.
        /// </summary>
        private DateTime timescaleStartTime;
        private DateTime timescaleEndTime;

        /// <summary>
        /// A change only requests a redraw through NeedsRedraw. The combined label text itself is
        /// built in EventRep.DrawAsync during a stage rebuild.
        /// </summary>
        public bool ShowThoughtOrLinkNameAlways
        {
            get => showThoughtOrLinkNameAlways;
            set
            {
                if (showThoughtOrLinkNameAlways == value)
                {
                    return;
                }

                showThoughtOrLinkNameAlways = value;
                NeedsRedraw();
            }
        }
        private bool showThoughtOrLinkNameAlways = true;

        private readonly Stage stage;
		/// <summary>
		/// Applies KC.InverseColors to the palette that all instances share.
		/// </summary>
		public static void InitInverseColors()
		{
			KC.InverseColors();
		}

		/// <summary>
		/// The stage is created before NeedsAddToStage runs, because NeedsRedraw checks it;
		/// NeedsRedraw_Raw is still unset here, so no callback fires. SmallToLarge set to true puts
		/// the timescale at the bottom with the events above it.
		/// </summary>
		public Timeline(IGraphicsManager graphicsManager)
		{
			stage = graphicsManager.CreateStage();
			NeedsAddToStage();
            IsTimescaleHovered = false;

			stage.BackgroundGradientEdgeColor = 
			stage.BackgroundGradientCenterColor = Color.Transparent;

			SmallToLarge = true;
		}

		/// <summary>
		/// When set, hovering over the timescale expands the events band and leaving it collapses
		/// the band (see IsTimescaleHovered).
		/// </summary>
		private bool AutoHide { get; set; }
        public TimelineUiHelper TimelineUiHelper { get; set; }
        /// <summary>
        /// True puts the timescale at the bottom, ordered hour, day, month, year downward, with the
        /// events band above and event rows stacking upward. False mirrors this from the top.
        /// </summary>
        private bool SmallToLarge { get; set; }

        /// <summary>
        /// Starts scale at 1 px per day and eases it to 150 over 2 s, so the first display zooms
        /// in. The events band starts at full height and, with autoHide, collapses over 2 s.
        /// </summary>
        public void Init(BrainContext brainContext, bool autoHide)
        {
            this.brainContext = brainContext;
            scale = 1;
            AnimateToScale(150, 2);
            eventsHeightMod = 1;

            AutoHide = autoHide;
            if (AutoHide)
            {
                AnimateToEventsHeightMod(0, 2);
            }
        }

        private RectangleF TimescaleRect { get; set; }
        private RectangleF EventsRect { get; set; }

        public float ToolbarWidth { get; set; }

        /// <summary>
        /// Builds Event objects for calendar entries between the given times. An entry is dropped
        /// if its source thought is private while private thoughts are hidden, or forgotten while
        /// forgotten thoughts are excluded. Entries without a SourceId keep a null ThoughtOrLink.
        /// Each source lookup is a separate awaited call, so the cost grows with the number of
        /// linked entries.
        /// </summary>
        private async Task<List<Event>> GetEventsAsync(DateTime startTime, DateTime endTime)
		{
            var events = new List<Event>();

            var calendarEvents = (await brainContext.GetCalendarEventsAsync(startTime, endTime)).CalendarEvents;

            foreach (var calendarEvent in calendarEvents)
            {
                AttachmentSourceInfo attachmentSourceInfo = null;

                if (calendarEvent.SourceId != null)
                {
                    var thought = (await brainContext.GetThoughtAsync(calendarEvent.SourceId.Value)).Thought;
                    if (thought != null && ((thought.IsPrivate && brainContext.ShouldHidePrivateThoughts) || (thought.ForgottenDateTime.HasValue && !brainContext.IncludeForgottenThoughts)))
                    {
                        continue;
                    }
                    attachmentSourceInfo = new AttachmentSourceInfo(calendarEvent.SourceId.Value, (Attachment.EntityType)calendarEvent.SourceType, LayoutType.Unknown);
                }

                var ev = new Event(calendarEvent.Id, calendarEvent.Summary, calendarEvent.Description, calendarEvent.LocalStartDateTime, calendarEvent.LocalEndDateTime, attachmentSourceInfo, calendarEvent.IsAllDay, calendarEvent.Color, calendarEvent.IsDismissed);
                events.Add(ev);
			}
			return events;
		}

		/// <summary>
		/// With compression off the mapping is linear. Otherwise delta splits into whole days
		/// (truncated toward zero) and a fractional part in hours. Those hours are spread again so
		/// night hours (22:00–06:00) get 0.375 of their normal width and day hours 1.3125. Because
		/// 16 × 1.3125 + 8 × 0.375 = 24, a whole day still spans exactly scale pixels.
		/// </summary>
		private float GetX(DateTime dateTime)
		{
			double delta = ((dateTime - Now).TotalDays);
			if (!KO.CompressNight)
			{
				return (float)(timeXCenter + ((delta + Position) * scale));
			}
			// Nights (10pm to 6am) are compressed so that the daytime hours take up most of the width of each day.
			// Whole days keep their full width, only the hours within a day are redistributed.

			int calendarSeparations = delta > 0 ? (int)Math.Floor(delta) : (int)Math.Ceiling(delta);
			// Hours past the whole days. The value is negative when dateTime lies in the past.
			double hoursSeparation = (delta - calendarSeparations) * 24;
			// Clock hours of now and of dateTime. One of them is raised by 24 so the span between
			// them runs forward without wrapping, which is the 0–48 axis CountShortHours expects.
			double toHour = (Now - Now.Date).TotalHours;
			double fromHour = (dateTime - dateTime.Date).TotalHours;

			if (delta > 0)
			{
				if (toHour > fromHour)
				{
					fromHour += 24;
				}
			}
			else
			{
				if (fromHour > toHour)
				{
					toHour += 24;
				}
			}
			double shortHours;
			if (delta > 0)
			{
				// Example: now is 20:00 and dateTime is 02:00 next day. Then delta is 0.25, there
				// are 6 hours of separation and fromHour becomes 26. CountShortHours(20, 26) gives
				// 4 night hours, so percent = 2 × 1.3125 + 4 × 0.375 = 4.125 instead of 6.
				shortHours = CountShortHours(toHour, fromHour);
			}
			else
			{
				// Past dates count the span from dateTime up to now and negate it, so shortHours
				// has the same sign as hoursSeparation.
				shortHours = -CountShortHours(fromHour, toHour);
			}
			double percent = (hoursSeparation - shortHours) * 1.3125 + shortHours * 0.375;
			return (float)(timeXCenter + ((calendarSeparations + Position + percent / 24) * scale));
		}

		/// <summary>
		/// Counts night hours between two clock hours on a 0–48 axis, where the night zones are
		/// [0,6), [22,30) and [46,48). It expects endHour ≥ startHour and endHour &lt; startHour +
		/// 24, which GetX ensures. Example: (3, 23) gives 3 + 1 = 4.
		/// </summary>
		private double CountShortHours(double startHour, double endHour)
		{
			double shortHours = 0;
			if (startHour < 6)
			{
				// Starts early (in the small zone)
				if (endHour < 6)
				{
					// This is a short span, all of it is in the small zone
					shortHours += endHour - startHour;
				}
				else
				{
					// This span starts early but extends into the large zone
					// The first portion was small
					shortHours += 6 - startHour;
					if (endHour >= 22)
					{
						// The span extended completely through the large zone, into the next small zone
						shortHours += endHour - 22;
					}
				}
			}
			else if (startHour < 22)
			{
				// Starts off in a large zone
				if (endHour < 22)
				{
					// Doesn't go into small zone
				}
				else
				{
					// On this axis 30 is 06:00 of the following day.
					if (endHour < 30)
					{
						// Goes into the next small zone
						shortHours += endHour - 22;
					}
					else
					{
						// Goes through the whole next small zone
						shortHours += 8;
					}
				}
			}
			else if (endHour < 30)
			{
				// This is a short span, all of it is in the small zone
				shortHours += endHour - startHour;
			}
			else if (endHour < 46)
			{
				// Starts in a small zone, ends before the following small zone
				shortHours += 30 - startHour;
			}
			else
			{
				// Starts in a small zone, ends in or past the following small zone
				shortHours += 30 - startHour;
				// On this axis 46 is 22:00 of the following day.
				shortHours += endHour - 46;
			}
			return shortHours;
		}

		/// <summary>
		/// Inverse of GetX. It starts from the linear estimate, which is right with compression
		/// off. With compression on it steps back by hours while past x, forward by hours until it
		/// reaches x, then back by minutes. The result is at or just left of x, within a minute.
		/// The linear guess and the bent axis agree at whole days, so only a few dozen hour steps
		/// and up to 60 minute steps are needed. Seconds carry over from DateTime.Now, which is why
		/// callers snap the result.
		/// </summary>
		private DateTime GetDateTime(float x)
		{
			float screenTimeDelta = x - timeXCenter;

			DateTime fakeDateTime;
			if (!KO.CompressNight)
			{
				fakeDateTime = DateTime.Now + TimeSpan.FromDays(screenTimeDelta / this.scale - Position);
			}
			else
			{
				fakeDateTime = DateTime.Now + TimeSpan.FromDays(screenTimeDelta / this.scale - Position);

				// The compressed axis isn't linear, so step towards the requested x
				float computedX = GetX(fakeDateTime);
				while (computedX > x)
				{
					fakeDateTime -= TimeSpan.FromHours(1);
					computedX = GetX(fakeDateTime);
				}
				while (computedX < x)
				{
					fakeDateTime += TimeSpan.FromHours(1);
					computedX = GetX(fakeDateTime);
				}
				while (computedX > x)
				{
					fakeDateTime -= TimeSpan.FromMinutes(1);
					computedX = GetX(fakeDateTime);
				}
			}

			return fakeDateTime;
		}

		/// <summary>
		/// Read fresh on every access, so the axis follows the clock. Successive calls within one
		/// frame can see slightly different times.
		/// </summary>
		private DateTime Now
		{
			get { return DateTime.Now; }
		}

		public double Scale
		{
			get { return scale; }
		}

		/// <summary>
		/// Days added to each time's offset from now before scaling: larger values move content
		/// right and bring earlier dates into view. The bounds are computed on the first real
		/// change, because they start at 0, so they are relative to the moment of that change.
		/// </summary>
		public double Position
		{
			get { return position; }
			private set
			{
				if (position == value)
				{
					return;
				}
				if (minPosition == 0)
				{
                    maxPosition = (DateTime.Now - DateTime.MinValue).TotalDays - BufferDaysFromMinAndMaxDateTime;
					minPosition = -((DateTime.MaxValue - DateTime.Now).TotalDays - BufferDaysFromMinAndMaxDateTime);
				}
				position = Math.Min(Math.Max(minPosition, value), maxPosition);
			}
		}

		/// <summary>
		/// The target of a running position animation, otherwise the current Position. Repeated
		/// step gestures build on the pending target instead of the value partway through the
		/// animation.
		/// </summary>
		public double DestinationPosition
		{
			get
			{
				if (isPositioning)
				{
					return destPosition;
				}
				return Position;
			}
		}

		/// <summary>
		/// Pixels per day that make the given number of days fill the timescale width; for example
		/// 700 px and 7 days give 100. TimescaleRect is only set by DrawTimescale, so before the
		/// first rebuild the width is 0.
		/// </summary>
		private double GetScaleToFit(double days)
		{
			return TimescaleRect.Width / days;
		}

		public void AnimateToFit(double days, double seconds)
		{
			AnimateToScale(GetScaleToFit(days), seconds);
		}

		/// <summary>
		/// Clamps the target, then restarts the scale animation from the current scale, so a call
		/// during an animation replaces the earlier one. Position is not adjusted, so this zoom
		/// pivots on timeXCenter, unlike ChangeScale.
		/// </summary>
		public void AnimateToScale(double targetScale, double seconds)
		{
            targetScale = Math.Min(Math.Max(targetScale, KS.MinScale), KS.MaxScale);

            startScale = scale;
			destScale = targetScale;
			scaleSeconds = seconds;
			startScaleTime = DateTime.UtcNow;
			isScaling = true;
		}

		/// <summary>
		/// Turns a target time into the Position that puts it at timeXCenter: Position = now −
		/// target in days, so a time 2 days ago gives Position 2.
		/// </summary>
		public void AnimateToPosition(DateTime targetDateTime, double seconds)
		{
			var delta = DateTime.Now - targetDateTime;
			var targetPosition = delta.TotalDays;
			AnimateToPosition(targetPosition, seconds);
		}

		/// <summary>
		/// Any momentum is cancelled first so it cannot work against the animation. A call while
		/// already moving keeps the original start position and start time and sets the duration to
		/// the time already elapsed plus seconds, so the new target is reached seconds from now.
		/// </summary>
		public void AnimateToPosition(double targetPosition, double seconds)
		{
            momentumPixelsPerSecond = 0;
			if (!isPositioning)
			{
				startPosition = Position;
				destPosition = targetPosition;
				positionSeconds = seconds;
				startPositionTime = DateTime.UtcNow;
				isPositioning = true;
			}
			else
			{
				destPosition = targetPosition;
				var elapsedTime = DateTime.UtcNow - startPositionTime;
				positionSeconds = elapsedTime.TotalSeconds + seconds;
			}
		}

        /// <summary>
        /// Momentum is in pixels per second. momentumNextPixelsPerSecond follows the latest drag
        /// speed and becomes momentum only on release. scaleAtPokeStart anchors vertical-drag zoom
        /// so it is computed from total drag distance.
        /// </summary>
        private double momentumPixelsPerSecond = 0;
        private double momentumNextPixelsPerSecond = 0;
        private double momentumSecondsUntilFrictionApplied = 0;
        private double scaleAtPokeStart = 0;

        /// <summary>
        /// Event times and snapped pointer time captured at poke start. The drag offset is measured
        /// from startDragTime.
        /// </summary>
        private DateTime draggedEventOriginalStartTime;
        private DateTime draggedEventOriginalEndTime;
        private DateTime startDragTime;

		/// <summary>
		/// Shows a band between two times that fades from full strength to clear over
		/// secondsToKeepVisible. A new call replaces the current band and restarts the fade.
		/// </summary>
		public void HighlightRegion(DateTime start, DateTime end, double secondsToKeepVisible)
		{
			highlightRegionStart = start;
			highlightRegionEnd = end;
			highlightRegionSeconds = secondsToKeepVisible;
			isHighlightingRegion = true;
			highlightRegionStartTime = DateTime.UtcNow;
		}

        /// <summary>
        /// Start is inclusive and end exclusive. The range comes from the last DrawTimescale, so it
        /// only changes on the next rebuild.
        /// </summary>
        public bool IsVisible(DateTime time)
        {
            return time >= timescaleStartTime && time < timescaleEndTime;
        }

		/// <summary>
		/// Restarts from the current value in the same way as AnimateToScale. DrawTimescale uses
		/// the value to blend between a one-row events band and the full height.
		/// </summary>
		public void AnimateToEventsHeightMod(double targetEventsHeightMod, double seconds)
		{
			startEventsHeightMod = eventsHeightMod;
			destEventsHeightMod = targetEventsHeightMod;
			eventsHeightModSeconds = seconds;
			startEventsHeightModTime = DateTime.UtcNow;
			isEventsHeightModing = true;
		}

        private string FontName
        {
            get 
            {
                // "Arial" works on Windows and Android, nil works on iOS and macOS
                if (BackendPlatformInfo.IsMacOrIos)
                {
                    return null;
                }
                return "Arial";   
            }
        }

		/// <summary>
		/// Snap step chosen from pixels per hour. Over 60 px per hour gives 5 min, over 30 gives
		/// 15, over 15 gives 30, from 1.5 up gives an hour, and below that a whole day. Example:
		/// scale 1200 is 50 px per hour, so 15 minutes.
		/// </summary>
		public int MinutesPerSnap
		{
			get
			{
                double pixelsPerHour = scale / 24;
                if (pixelsPerHour > 60)
                    return 5;
                if (pixelsPerHour > 30)
                    return 15;
                if (pixelsPerHour > 15)
                    return 30;
                if (pixelsPerHour >= 1.5)
                    return 60;
                return 24 * 60;
			}
		}

		private DateTime GetSnappedDateTime(DateTime dateTime)
		{
			return GetSnappedDateTime(dateTime, MinutesPerSnap);
		}

		/// <summary>
		/// Rounds to the nearest multiple of minutesPerSnap counted from midnight, using
		/// Math.Round's default round-to-even on exact halves. Example: 10:08 with 15 gives 608 /
		/// 15 ≈ 40.5, which rounds to 41, so 10:15. With a day step, exactly 12:00 is a half and
		/// rounds to 0, staying on the same day, while 12:01 goes to the next midnight.
		/// </summary>
		private DateTime GetSnappedDateTime(DateTime dateTime, int minutesPerSnap)
		{
			var day = dateTime.Date;
			var offset = dateTime - day;
			int snaps = (int)Math.Round(offset.TotalMinutes / minutesPerSnap);
			day = day.AddMinutes(snaps * minutesPerSnap);
			return day;
		}

        /// <summary>
        /// Draws the two edge lines and a fill at a tenth of the line's alpha, spanning both the
        /// timescale and the events band. It uses highlightRegionAlpha as last eased by Animate.
        /// </summary>
        private void DrawHighlightRegion()
        {
			if (!isHighlightingRegion)
			{
				return;
			}

            var xStart = GetX(highlightRegionStart);
            var xEnd = GetX(highlightRegionEnd);

            stage.StrokeWidth = KS.HoverStroke;
            stage.StrokeColor = Color.FromArgb((int)(highlightRegionAlpha * 255), KC.HoverLine);
            stage.FillColor = Color.Transparent;

			var minTop = Math.Min(TimescaleRect.Top, EventsRect.Top);
			var maxBottom = Math.Max(TimescaleRect.Bottom, EventsRect.Bottom);

            // No collider on this because this is just visual 
            stage.CreatePath(PathBuilder.Create()
                .MoveTo(xStart, minTop)
                .LineTo(xStart, maxBottom)
                .ClosePath()).AddToLayer((int)Layer.HoverLine);
            stage.CreatePath(PathBuilder.Create()
                .MoveTo(xEnd, minTop)
                .LineTo(xEnd, maxBottom)
                .ClosePath()).AddToLayer((int)Layer.HoverLine);

            stage.FillColor = Color.FromArgb((int)(highlightRegionAlpha * 255 * 0.1), KC.HoverLine);
            stage.StrokeWidth = 0;

			var regionRect = new RectangleF(xStart, minTop, xEnd - xStart, maxBottom - minTop);
            stage.CreateRectangle(regionRect, 0, 0).AddToLayer((int)Layer.HoverBackground);
        }

        /// <summary>
        /// Draws the hover cursor only while the pointer is over the timescale. The date, and the
        /// time when snapping is finer than a day, are right-aligned just left of the line. During
        /// a horizontal drag the line stops under those labels and an elbow runs to the snapped
        /// drag position. There the date appears only if the day differs, along with the time and a
        /// duration label to the right.
        /// </summary>
        private void DrawHoverHighlights()
        {
            if (!IsTimescaleHovered)
            {
                return;
            }

            var top = Math.Min(TimescaleRect.Y, EventsRect.Y);
            var x = GetX(hoverDateTime);

            stage.FillColor = KC.HoverText;

            var textInfo1 = DrawText(hoverDateTime.ToString("MMM d, yyyy"), x - KS.TextMargin, top, 1, -1, KS.EventTextHeight, Layer.HoverText);

            TextOutputInfo textInfo2 = null;
            TextOutputInfo textInfo3 = null;

            // With a day step hoverDateTime is snapped to midnight, so no time line is drawn.
            if (MinutesPerSnap < 24 * 60)
            {
                textInfo2 = DrawText(hoverDateTime.ToString("hh:mm tt"), x - KS.TextMargin, top + textInfo1.size.Height, 1, -1, KS.EventTextHeight, Layer.HoverText);
            }

            var bottom = textInfo1.rect.Bottom;

            // Each label gets a background rectangle widened by TextMargin on both sides of the
            // measured text.
            var bgRect = textInfo1.rect;
            bgRect.X -= KS.TextMargin;
            bgRect.Width += KS.TextMargin * 2;
            stage.StrokeWidth = 0;
            stage.FillColor = KC.HoverBackground;
            stage.CreateRectangle(bgRect, 0, 0).AddToLayer((int)Layer.HoverBackground);

            if (textInfo2 != null)
            {
	            bottom = textInfo2.rect.Bottom;

                var bgRect2 = textInfo2.rect;
                bgRect2.X -= KS.TextMargin;
                bgRect2.Width += KS.TextMargin * 2;
                stage.CreateRectangle(bgRect2, 0, 0).AddToLayer((int)Layer.HoverBackground);
            }

            stage.StrokeWidth = KS.HoverStroke;
            stage.StrokeColor = KC.HoverLine;
            stage.FillColor = Color.Transparent;

            // Without a drag the line spans the full height. With one it ends one text line below
            // the labels, where the elbow starts.
            if (hoverDragPoint == null)
            {
				bottom = Math.Max(TimescaleRect.Bottom, EventsRect.Bottom);
            }
            else
            {
                bottom += KS.TextHeightPercent * KS.EventTextHeight;
            }
            stage.CreatePath(PathBuilder.Create()
                .MoveTo(x, top)
                .LineTo(x, bottom)
                .ClosePath()).AddToLayer((int)Layer.HoverLine);

            if (hoverDragPoint != null)
            {
                var dragDateTime = GetSnappedDateTime(GetDateTime(hoverDragPoint.Value.X));
                var dragX = GetX(dragDateTime);

                top = bottom;
                bottom = Math.Max(TimescaleRect.Bottom, EventsRect.Bottom);

                stage.StrokeWidth = KS.HoverStroke;
                stage.StrokeColor = KC.HoverLine;
                // No colliders on these lines, they are just visual
                stage.CreatePath(PathBuilder.Create()
                    .MoveTo(x, top)
                    .LineTo(dragX, top)
                    .LineTo(dragX, bottom)
                    .MoveTo(x, top)
                    .ClosePath()).AddToLayer((int)Layer.HoverLine);

                top += KS.TextMargin;

                stage.FillColor = KC.HoverText;

                textInfo1 = null;
                // When the snapped drag time equals the hover time, only the elbow is drawn, with
                // no labels.
                if (dragDateTime != hoverDateTime)
                {
                    float topOffsetForTextInfo2 = 0;
                    if (dragDateTime.Date != hoverDateTime.Date)
                    {
                        textInfo1 = DrawText(dragDateTime.ToString("MMM d, yyyy"), dragX - KS.TextMargin, top, 1, -1, KS.EventTextHeight, Layer.HoverText);
                        topOffsetForTextInfo2 = textInfo1.size.Height;
                    }

                    // The span is made positive so right-to-left drags read the same. For example,
                    // 90 minutes becomes '1 ' plus the localized hour word, then '30 ' plus the
                    // minutes word.
                    var deltaTime = dragDateTime - hoverDateTime;
                    if (deltaTime.TotalSeconds < 0)
                    {
                        deltaTime = TimeSpan.FromSeconds(-deltaTime.TotalSeconds);
                    }
                    var deltaText = GetTimeSpanString(deltaTime);
                    textInfo3 = DrawText(deltaText, dragX + KS.TextMargin, top, -1, -1, KS.EventTextHeight, Layer.HoverText);

                    textInfo2 = null;
                    if (MinutesPerSnap < 24 * 60)
                    {
                        textInfo2 = DrawText(dragDateTime.ToString("hh:mm tt"), dragX - KS.TextMargin, top + topOffsetForTextInfo2, 1, -1, KS.EventTextHeight, Layer.HoverText);
                    }
                }

                stage.StrokeWidth = 0;
                stage.FillColor = KC.HoverBackground;
                if (textInfo1 != null)
                {
                    var bgRect2 = textInfo1.rect;
                    bgRect2.X -= KS.TextMargin;
                    bgRect2.Width += KS.TextMargin * 2;
                    stage.CreateRectangle(bgRect2, 0, 0).AddToLayer((int)Layer.HoverBackground);
                }
                if (textInfo2 != null)
                {
                    var bgRect2 = textInfo2.rect;
                    bgRect2.X -= KS.TextMargin;
                    bgRect2.Width += KS.TextMargin * 2;
                    stage.CreateRectangle(bgRect2, 0, 0).AddToLayer((int)Layer.HoverBackground);
                }
                if (textInfo3 != null)
                {
                    var bgRect3 = textInfo3.rect;
                    bgRect3.X -= KS.TextMargin;
                    bgRect3.Width += KS.TextMargin * 2;
                    stage.CreateRectangle(bgRect3, 0, 0).AddToLayer((int)Layer.HoverBackground);
                }
            }
		}

		/// <summary>
		/// Joins day, hour and minute parts with ', ', using the singular word for 1 and leaving
		/// out zero parts. Seconds are ignored, so a span under a minute gives an empty string.
		/// Days and the other counts use N0 formatting, so large day counts get group separators.
		/// </summary>
		public static string GetTimeSpanString(TimeSpan timeSpan)
		{
			var pieces = new List<string>();

			if (timeSpan.Days >= 1)
			{
				if (timeSpan.Days == 1)
				{
					pieces.Add("1 " + Localization.GetText("Timeline.Day"));
				}
				else
				{
					pieces.Add(timeSpan.Days.ToString("N0") + " " + Localization.GetText("Timeline.Days"));
				}
			}
			if (timeSpan.Hours > 0)
			{
				if (timeSpan.Hours == 1)
				{
					pieces.Add("1 " + Localization.GetText("Timeline.Hour"));
				}
				else
				{
					pieces.Add(timeSpan.Hours.ToString("N0") + " " + Localization.GetText("Timeline.Hours"));
				}
			}
			if (timeSpan.Minutes > 0)
			{
				if (timeSpan.Minutes == 1)
				{
					pieces.Add("1 " + Localization.GetText("Timeline.Minute"));
				}
				else
				{
					pieces.Add(timeSpan.Minutes.ToString("N0") + " " + Localization.GetText("Timeline.Minutes"));
				}
			}
			return string.Join(", ", pieces);
		}

        /// <summary>
        /// All-day events treat end as exclusive. A span of exactly one day shows one date; longer
        /// spans show start to end minus one day, so 3 days from the 4th reads the 4th – 6th. Timed
        /// events within one calendar day format the end with the date and year flags off. On
        /// multi-day ranges the end's year is requested only when includeYear is set and the years
        /// differ.
        /// </summary>
        public static string GetEventTimeString(DateTime start, DateTime end, bool isAllDay, bool includeDayOfWeek = true, bool includeYear = false, bool useShortDateString = false)
		{
			if (isAllDay)
			{
				var span = end - start;
                if (span.TotalDays == 1)
                {
					if (useShortDateString)
					{
						return Localization.ToShortString(start, true, includeYear);
					}
					return Localization.ToLongString(start, includeDayOfWeek, true, includeYear);
				}
                else
                {
                    var end2 = end - TimeSpan.FromDays(1);
					if (useShortDateString)
					{
						return Localization.ToShortString(start, true, includeYear) + " – " + Localization.ToShortString(end2, true, includeYear && start.Year != end2.Year);
					}
					return Localization.ToLongString(start, includeDayOfWeek, true, includeYear) + " – " + Localization.ToLongString(end2, includeDayOfWeek, true, includeYear && start.Year != end2.Year);
				}
            }
            else
            { 
                if (start.Year == end.Year && start.DayOfYear == end.DayOfYear)
                {
					if (useShortDateString)
					{
						return Localization.ToShortString(start, true, includeYear, true) + " – " + Localization.ToShortString(end, false, false, true);
					}
					return Localization.ToLongString(start, includeDayOfWeek, true, includeYear, true) + " – " + Localization.ToShortString(end, false, false, true);
				}
                else 
				{
					if (useShortDateString)
					{
						return Localization.ToShortString(start, true, includeYear, true) + " – " + Localization.ToShortString(end, true, includeYear && start.Year != end.Year, true);
					}
					return Localization.ToLongString(start, includeDayOfWeek, true, includeYear, true)
						   + " – "
						   + Localization.ToLongString(end, includeDayOfWeek, true, includeYear && start.Year != end.Year, true);
				}
            }
        }

		/// <summary>
		/// Only one placeholder exists at a time, and a new call replaces it with a fresh id. It
		/// has no source and no explicit color, and it appears only when scale is high enough for
		/// events.
		/// </summary>
		public Guid CreatePlaceholderEvent(string summary, string description, DateTime start, DateTime end, bool isAllDay)
		{
            var placeholderEvent = new Event(Guid.NewGuid(), summary, description, start, end, null, isAllDay, null, false);

            this.placeholderEvent = placeholderEvent;
			NeedsAddToStage();
            return placeholderEvent.Id;
        }

		public void ClearPlaceholderEvent()
		{
            placeholderEvent = null;
			NeedsAddToStage();
        }

		/// <summary>
		/// The placeholder getters require a placeholder to exist.
		/// </summary>
		public DateTime GetPlaceholderStartTime()
		{
			return placeholderEvent.Start;
		}

		public DateTime GetPlaceholderEndTime()
		{
			return placeholderEvent.End;
		}

		public bool GetPlaceholderIsAllDay()
		{
			return placeholderEvent.IsAllDay;
		}

		/// <summary>
		/// Rebuilds orderedEventReps for the visible range. The dragged event's times are shifted
		/// on this fresh copy and the placeholder is added. Reps are then placed in start order
		/// (OrderBy is stable, so ties keep fetch order), with eventIndexInList set before
		/// CalculateLocation, because row and label placement look back only at lower indices.
		/// SingleOrDefault throws if two fetched events share the dragged id.
		/// </summary>
		private async Task LayoutEventRepsAsync(DateTime startTime, DateTime endTime, RectangleF eventsRect)
		{
            orderedEventReps.Clear();

			var doEvents = scale > KS.MinScaleForEvents;
			if (doEvents)
			{
                List<Event> events = null;
                events = await GetEventsAsync(startTime.ToUniversalTime(), endTime.ToUniversalTime());
                Event eventBeingDragged = null;
                if (draggedEventId != null)
                {
                    eventBeingDragged = events.SingleOrDefault(ev => ev.Id == draggedEventId.Value);
                    if (eventBeingDragged != null)
                    {
                        eventBeingDragged.Start += draggedEventOffset;
                        eventBeingDragged.End += draggedEventOffset;
                    }
                }

                if (placeholderEvent != null)
				{
					events.Add(placeholderEvent);
				}

                int eventIndex = 0;
                foreach (var ev in events.OrderBy(ev => ev.Start))
                {
	                var eventRep = new EventRep(ev, this);
                    orderedEventReps.Add(eventRep);
                    eventRep.eventIndexInList = eventIndex;

                    eventRep.CalculateLocation(eventsRect);
                    eventIndex++;
                }
            }
        }

        /// <summary>
        /// Fills the events band and draws a thin rule along its top edge, set in by the stroke
        /// width.
        /// </summary>
        private void DrawEventRepsBackground(RectangleF eventsRect)
        {
            // Add a background for the events
            stage.StrokeWidth = 0;
            stage.FillColor = KC.EventsRectBackground;
            stage.CreateRectangle(eventsRect, 0, 0).AddToLayer((int)Layer.Background);
            stage.StrokeWidth = KS.EventsRectBorderStroke;
            stage.StrokeColor = KC.EventsRectBorder;
            stage.CreatePath(PathBuilder.Create()
                .MoveTo(eventsRect.X, eventsRect.Y + KS.EventsRectBorderStroke)
                .LineTo(eventsRect.X + eventsRect.Width, eventsRect.Y + KS.EventsRectBorderStroke)
                .ClosePath()).AddToLayer((int)Layer.Background);
        }

        private async Task DrawEventRepsAsync(RectangleF eventsRect)
        {
            // Add the events themselves
            foreach (var eventRep in orderedEventReps)
            {
                await eventRep.DrawAsync(eventsRect);
            }
        }

        /// <summary>
        /// Midpoint of the event's drawn line, or null when the event was not in the last layout
        /// (outside the range, filtered out, or scale too low for events).
        /// </summary>
        public float? GetEventX(Guid eventId)
        {
	        var angleReq = orderedEventReps.SingleOrDefault(rep => rep.ev.Id == eventId);
            if (angleReq == null)
            {
                return null;
            }
			return (angleReq.xEnd + angleReq.xStart) / 2;
        }

        internal Stage Stage => stage;

        public Graphics.Stage GetStage()
        {
            return stage;
        }

        /// <summary>
        /// Setting it also sets ContextEventId, including to null, and triggers a rebuild so
        /// highlighting and the details box update.
        /// </summary>
        public Guid? SelectedEventId
        {
            get => selectedEventId;
            set
            {
                selectedEventId = value;

                ContextEventId = value;
                NeedsAddToStage();
            }
        }
        private Guid? selectedEventId;

        private Guid? hoveredEventId;

		/// <summary>
		/// Selection takes priority over hover for highlighting. Actions fall back to the context
		/// event last set by selection or inspect.
		/// </summary>
		public Guid? HighlightedEventId => selectedEventId ?? hoveredEventId;
		public Guid? ActionEventId => HighlightedEventId ?? ContextEventId;
		public Guid? ContextEventId { get; private set; }

        /// <summary>
        /// With AutoHide, a change animates the events band. Comparing against destEventsHeightMod
        /// rather than the current value avoids restarting an animation already heading that way.
        /// </summary>
        private bool IsTimescaleHovered
        {
            get => isTimescaleHovered;
            set
            {
                if (isTimescaleHovered == value)
                {
                    return;
                }

                isTimescaleHovered = value;

                if (AutoHide)
                {
                    if (isTimescaleHovered && destEventsHeightMod < KUI.EventsHeightModFull)
                    {
                        AnimateToEventsHeightMod(KUI.EventsHeightModFull, KUI.EventsHeightModAnimationTime);
                    }
                    else if (!isTimescaleHovered && destEventsHeightMod > KUI.EventsHeightModCompact)
                    {
                        AnimateToEventsHeightMod(KUI.EventsHeightModCompact, KUI.EventsHeightModAnimationTime);
                    }
                }
            }
        }
        private bool isTimescaleHovered = false;

		private PointF hoverPoint;
		private DateTime hoverDateTime;
		/// <summary>
		/// Non-null only during a horizontal drag, and cleared on release.
		/// </summary>
		private PointF? hoverDragPoint;

		/// <summary>
		/// Previous poke location and time, used for incremental drag deltas, drag speed and for
		/// re-dragging an event while auto-scrolling.
		/// </summary>
		private PointF lastPokedPoint;
        private DateTime lastPokeEventTime;

        private DateTime lastClickEndTime;

        /// <summary>
        /// Number of pokes that are currently down
        /// </summary>
        private int pokeCount;
        /// <summary>
        /// Decided once per poke, after the pointer moves more than MinDragDistance, by the
        /// dominant axis. It stays fixed until the next poke starts.
        /// </summary>
        private PokeDragType curPokeDragType;
        private enum PokeDragType
        {
            Undetermined,
            VerticalDrag,
            HorizontalDrag
        }

        /// <summary>
        /// True while any animation, momentum or pending rebuild exists. It is also true once more
        /// than 60 s have passed since the last Animate, so ProcessAnimation reports a frame at
        /// least once a minute when idle.
        /// </summary>
        private bool IsAnimating()
		{
            if (isScaling || isPositioning || isEventsHeightModing || isHighlightingRegion || needsAddToStage || momentumPixelsPerSecond != 0)
            {
                return true;
            }
			
			if ((DateTime.UtcNow - lastAnimateTime).TotalSeconds > 60)
			{
				return true;
			}
			
			return false;
		} 

        /// <summary>
        /// Forces a full rebuild on the next AddToStageIfNeededAsync.
        /// </summary>
        public void RefreshVisual()
        {
            NeedsAddToStage();
        }

		private void NeedsAddToStage()
        {
			needsAddToStage = true;
			NeedsRedraw();
		}

        public Action NeedsRedraw_Raw { get; set; }
        /// <summary>
        /// Calls the host's redraw callback only when IsAnimating is false. Otherwise the frame is
        /// left to ProcessAnimation, which tests the same conditions.
        /// </summary>
        public void NeedsRedraw()
        {
            if (NeedsRedraw_Raw != null && stage != null)
			{
				if (!IsAnimating())
    				NeedsRedraw_Raw();
			}
        }

		/// <summary>
		/// Clears and redraws everything. DrawTimescale must run first because it sets
		/// TimescaleRect, EventsRect and the visible time range used by event layout and the
		/// overlays. The flag is cleared only at the end, so if a step throws the rebuild is tried
		/// again next time.
		/// </summary>
		private async Task AddToStageAsync()
		{
            stage.Clear();

			DrawTimescale();
			await LayoutEventRepsAsync(timescaleStartTime, timescaleEndTime, EventsRect);

            DrawEventRepsBackground(EventsRect);
			await DrawEventRepsAsync(EventsRect);

			DrawHoverHighlights();

			DrawHighlightRegion();

			needsAddToStage = false;
		}

		public async Task AddToStageIfNeededAsync()
		{
			if (needsAddToStage)
			{
				await AddToStageAsync();
			}
		}

        /// <summary>
        /// Advances one frame when anything is animating and returns whether it did. The updated
        /// state is only drawn by AddToStageIfNeededAsync.
        /// </summary>
        public bool ProcessAnimation()
		{
			if (IsAnimating())
			{
				Animate();
				return true;
			}
			return false;
		}

        /// <summary>
        /// Time of the previous Animate, used for the momentum step size and the idle check in
        /// IsAnimating.
        /// </summary>
        private DateTime lastAnimateTime;

		/// <summary>
		/// Each eased value is recomputed from its own start time, not from the last frame, so
		/// uneven frame timing does not change where it lands. Once the duration has passed the
		/// value snaps to its destination and its flag clears.
		/// </summary>
		private void Animate()
		{
            var now = DateTime.UtcNow;
			double elapsedTimeSpan = (now - lastAnimateTime).TotalSeconds;

			if (isScaling)
			{
				if (startScaleTime + TimeSpan.FromSeconds(scaleSeconds) > now)
				{
					scale = Easing.EaseInOutQuadTransition((now - startScaleTime).TotalSeconds, startScale,
						destScale - startScale, scaleSeconds);
				}
				else
				{
					scale = destScale;
					isScaling = false;
				}
				NeedsAddToStage();
			}

			if (isPositioning)
			{
				if (startPositionTime + TimeSpan.FromSeconds(positionSeconds) > now)
				{
					Position = Easing.EaseInOutQuadTransition((now - startPositionTime).TotalSeconds, startPosition,
						destPosition - startPosition, positionSeconds);
				}
				else
				{
					Position = destPosition;
					isPositioning = false;
				}
				NeedsAddToStage();
			}

			if (isHighlightingRegion)
			{
				// Alpha eases from 1 down to 0 over the duration.
				if (highlightRegionStartTime + TimeSpan.FromSeconds(highlightRegionSeconds) > now)
				{
                    highlightRegionAlpha = Easing.EaseInOutQuadTransition((now - highlightRegionStartTime).TotalSeconds, 1, -1,
                        highlightRegionSeconds);
                }
				else
				{
                    isHighlightingRegion = false;
				}
				NeedsAddToStage();
			}

			if (isEventsHeightModing)
			{
				if (startEventsHeightModTime + TimeSpan.FromSeconds(eventsHeightModSeconds) > now)
				{
					eventsHeightMod = Easing.EaseInOutQuadTransition((now - startEventsHeightModTime).TotalSeconds, startEventsHeightMod,
						destEventsHeightMod - startEventsHeightMod, eventsHeightModSeconds);
				}
				else
				{
					eventsHeightMod = destEventsHeightMod;
					isEventsHeightModing = false;
				}
				NeedsAddToStage();
			}

			// Momentum moves content by pixels per second × elapsed time, and dividing by scale
			// turns that into days. Example: 500 px/s at 100 px per day over 0.1 s adds 0.5 days.
			if (momentumPixelsPerSecond != 0)
			{
				Position += elapsedTimeSpan * momentumPixelsPerSecond / scale;

				// Friction applies only after release. The loop applies one 0.9 step for each 0.05
				// s elapsed, so a 0.2 s frame multiplies by 0.9^4 ≈ 0.66.
				if (pokeCount == 0)
				{
					momentumSecondsUntilFrictionApplied -= elapsedTimeSpan;

					while (momentumSecondsUntilFrictionApplied <= 0)
					{
						momentumPixelsPerSecond *= KUI.MomentumFrictionAmount;
						momentumSecondsUntilFrictionApplied += KUI.MomentumFrictionFrequencySeconds;
					}

					if (Math.Abs(momentumPixelsPerSecond) < KUI.MomentumStoppingSpeed)
					{
						momentumPixelsPerSecond = 0;
					}
				}
				else
				{
					// While a poke is held, momentum is the auto-scroll speed, and a dragged event
					// is snapped again to the last pointer x so it follows the moving view.
					if (hoveredEventId != null)
					{
						DragHoveredEvent(lastPokedPoint.X);
					}
				}

				NeedsAddToStage();
			}

            lastAnimateTime = now;
		}

        public bool IsActive()
        {
            return true;
        }

        /// <summary>
        /// Updates hover state from a pointer event: whether it is over the timescale (which can
        /// start the AutoHide animation), the snapped time under it, and the hovered event taken
        /// from the hit tag.
        /// </summary>
        private void SetHoverLocation(StageInputEvent sie)
        {
	        IsTimescaleHovered = TimescaleRect.Contains(sie.CurLocation);

	        hoverPoint = sie.CurLocation;
	        hoverDateTime = GetSnappedDateTime(GetDateTime(hoverPoint.X));


	        if (sie.CurTag is Event ev)
	        {
		        hoveredEventId = ev.Id;
	        }
	        else
	        {
		        hoveredEventId = null;
	        }

	        NeedsAddToStage();

		}
		/// <summary>
		/// Entry point for all stage input, split by Modality. Pokes are further split by phase:
		/// DeltaTimeMS 0 marks the start, Released the end, and anything else a move. Every path
		/// only changes state and requests a rebuild. The last poke point and time are updated at
		/// the end of every poke event.
		/// </summary>
		public void RegisterRawInputEvent(StageInputEvent sie, bool noRecurse = false)
		{
            if (sie.Modality == Modality.Magnify)
            {
                // For magnify events CurLocation.X holds the magnification amount: 0.1 becomes a
                // factor of 1.5, and the zoom is anchored at StartLocation.X.
                var mag = sie.CurLocation.X;
                var scaleMultiplier = 1 + (mag * KUI.PinchToZoomMultiplier);
                var magnifyScale = Math.Min(Math.Max(scale * scaleMultiplier, KS.MinScale), KS.MaxScale);
                ChangeScale(magnifyScale, sie.StartLocation.X);
                return;
            }

            if (sie.Modality == Modality.Scroll)
            {
                if (sie.Provenance == Provenance.Mouse)
                {
                    // Mouse scrolling pans by 0.35 px per delta unit, turned into days by dividing
                    // by scale.
                    var delta = sie.CurLocation.X;
                    Position += delta * KUI.PanPreciseScrollMultiplier / scale;
                    NeedsAddToStage();
                    return;
                }
                else if (sie.Provenance == Provenance.Finger)
                {
                    // Vertical scrolling should really be shift+scrolling horizontally, but
                    // at least we can do /something/. So this zooms in and out around the hover point
                    if (Math.Abs(sie.CurLocation.X) < Math.Abs(sie.CurLocation.Y))
                    {
                        var scrollY = sie.CurLocation.Y;

                        if (BackendPlatformInfo.IsWindows)
                        {
                            // On Windows the sign is flipped before the multiplier is chosen.
                            scrollY = -scrollY;
                        }

                        // Positive 10 gives 1 / (1 + 1) = 0.5 (zoom out) and negative 10 gives 2.
                        // The branches are reciprocal, so equal and opposite scrolls cancel.
                        double scrollScaleMultiplier;
                        if (scrollY > 0)
                        {
                            scrollScaleMultiplier = 1 / (1 + (scrollY * 0.1));
                        }
                        else
                        {
                            scrollScaleMultiplier = 1 + (scrollY * -0.1);
                        }

                        var scrollScale = Math.Min(Math.Max(scale * scrollScaleMultiplier, KS.MinScale), KS.MaxScale);
                        ChangeScale(scrollScale, hoverPoint.X);
                    }
                    else
                    {
                        // This value is the whole visible width in days. Each horizontal swipe
                        // animates by an eighth of it over 1 s, starting from DestinationPosition
                        // so fast swipes add up. Example: 800 px at 100 px per day steps 1 day.
                        float halfScreen = (float)(TimescaleRect.Width / Scale);
                        if (sie.CurLocation.X < 0)
                        {
	                        AnimateToPosition(DestinationPosition + halfScreen / 8, 1);
                        }
                        else
                        {
	                        AnimateToPosition(DestinationPosition - halfScreen / 8, 1);
                        }
                    }
                    return;
                }
            }

            if (sie.Modality == Modality.Hover)
			{
				// Hover is ignored while any poke is down, so hover state, including
				// hoverDateTime, stays as set when the poke started.
				if (pokeCount > 0)
				{
					return;
				}
                SetHoverLocation(sie);
            }
            else if (sie.Modality == Modality.HoverExit)
            {
                if (pokeCount > 0)
                {
                    return;
                }
                IsTimescaleHovered = false;
                hoveredEventId = null;
				NeedsAddToStage();
            }
			else if (sie.Modality == Modality.Inspect)
			{
				// Acts only on the first inspect event. It records the context event and passes
				// location, snapped time, whether the point is over the timescale, and the hovered
				// event to TimelineUiHelper.
				if (sie.DeltaTimeMS == 0)
				{
                    momentumPixelsPerSecond = 0;

                    if (sie.CurTag is Event ev)
                    {
                        hoveredEventId = ev.Id;
                        ContextEventId = ev.Id;
                    }
	                else
	                {
		                hoveredEventId = null;
	                }

					TimelineUiHelper.InspectTimeline(sie.CurLocation.X, sie.CurLocation.Y, GetSnappedDateTime(GetDateTime(sie.CurLocation.X)), null, TimescaleRect.Contains(sie.CurLocation), hoveredEventId);
				}
			}
			else if (sie.Modality == Modality.Poke)
			{
				if (sie.DeltaTimeMS == 0)
				{
                    // Poke start: count the poke, stop momentum, reset the drag type and remember
                    // scale for vertical zoom. On an event, its original times and a snapped start
                    // time are kept; all-day events in the current layout snap to whole days, so
                    // dragging moves them by days.
                    pokeCount++;

                    SetHoverLocation(sie);

                    momentumPixelsPerSecond = 0;
                    momentumNextPixelsPerSecond = 0;
                    curPokeDragType = PokeDragType.Undetermined;
                    scaleAtPokeStart = scale;
					if (sie.CurTag is Event ev)
					{
						hoveredEventId = ev.Id;
						draggedEventOriginalStartTime = ev.Start;
						draggedEventOriginalEndTime = ev.End;
						if (IsEventVisibleAndAllDay(hoveredEventId.Value))
						{
							startDragTime = GetSnappedDateTime(GetDateTime(sie.StartLocation.X), 24 * 60);
						}
						else
						{
							startDragTime = GetSnappedDateTime(GetDateTime(sie.StartLocation.X));
						}
					}
					else
					{
						hoveredEventId = null;
					}
				}
				else if (sie.Released)
				{
					// Poke end: a moved event is committed once with its shifted times. Otherwise,
					// a drag speed above MomentumStoppingSpeed becomes momentum, a quick poke with
					// no decided drag is a click, and a horizontal drag reports a time range.
					pokeCount--;

					hoverDragPoint = null;
                    if (draggedEventId != null)
                    {
                        if (draggedEventOffset.TotalSeconds != 0)
                        {
                            TimelineUiHelper.EventMoved(draggedEventId.Value, draggedEventOriginalStartTime + draggedEventOffset, draggedEventOriginalEndTime + draggedEventOffset);
                        }

                        draggedEventId = null;
                        draggedEventOffset = TimeSpan.FromSeconds(0);
                    }
                    else
                    {
                        if(Math.Abs(momentumNextPixelsPerSecond) > KUI.MomentumStoppingSpeed)
                        {
                            momentumPixelsPerSecond = momentumNextPixelsPerSecond;
                        }

                        if (sie.DeltaTimeMS < KUI.MaxMillisecondsForAClick && curPokeDragType == PokeDragType.Undetermined)
                        {
	                        // A click within MaxMillisecondsForADoubleClick of the previous
	                        // click's end is not reported, but it still updates lastClickEndTime,
	                        // so only the first click of a rapid series is reported.
	                        if ((DateTime.UtcNow - lastClickEndTime).TotalMilliseconds >= KUI.MaxMillisecondsForADoubleClick)
	                        {
								TimelineUiHelper.PokeTimeline(sie.CurLocation.X, sie.CurLocation.Y, GetSnappedDateTime(GetDateTime(sie.CurLocation.X)), null, TimescaleRect.Contains(sie.CurLocation), hoveredEventId);
	                        }
                            lastClickEndTime = DateTime.UtcNow;
                        }

                        if (curPokeDragType == PokeDragType.HorizontalDrag)
						{
							// The range runs from hoverDateTime, fixed at poke start because hover
							// updates are ignored during a poke, to the snapped release time.
							// Whether it counts as over the timescale is taken from the start
							// location.
							TimelineUiHelper.PokeTimeline(sie.CurLocation.X, sie.CurLocation.Y, hoverDateTime, GetSnappedDateTime(GetDateTime(sie.CurLocation.X)), TimescaleRect.Contains(sie.StartLocation), hoveredEventId);
						}
                    }
				}
				else
				{
					// Example: a move of (4, 4) is 5.66 px, which passes the 5 px limit, and it
					// becomes vertical because horizontal needs |dx| strictly greater than |dy|.
					if (curPokeDragType == PokeDragType.Undetermined)
					{
						var deltaX = sie.CurLocation.X - sie.StartLocation.X;
						var deltaY = sie.CurLocation.Y - sie.StartLocation.Y;
						var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
						if (distance > KUI.MinDragDistance)
						{
							if (Math.Abs(deltaX) > Math.Abs(deltaY))
							{
								curPokeDragType = PokeDragType.HorizontalDrag;
							}
							else
							{
								curPokeDragType = PokeDragType.VerticalDrag;
							}
						}
					}

					// Deltas are taken from the previous poke event, not the start, so panning
					// follows the pointer step by step.
					var horizontalDeltaPixels = sie.CurLocation.X - lastPokedPoint.X;
                    var verticalDeltaPixels = sie.CurLocation.Y - lastPokedPoint.Y;

					if (curPokeDragType == PokeDragType.HorizontalDrag)
					{
                        hoverDragPoint = sie.CurLocation;

                        bool willProcessTimelineMove = false;

                        // There are three cases: drag the pressed event, select a range on the
                        // timescale, or pan the view. hoveredEventId comes from the poke start.
                        if (hoveredEventId != null)
						{
							DragHoveredEvent(sie.CurLocation.X);
						}
						else if (isTimescaleHovered)
						{
							// Need to redraw the hover lines
							NeedsAddToStage();
						}
						else
						{
                            if (horizontalDeltaPixels != 0)
                            {
                                // Pixels moved divided by scale gives days; for example 50 px at
                                // 100 px per day shifts the view by half a day.
                                Position += horizontalDeltaPixels / scale;
                                NeedsAddToStage();
                            }

							momentumNextPixelsPerSecond = horizontalDeltaPixels / (DateTime.UtcNow - lastPokeEventTime).TotalSeconds;
                            willProcessTimelineMove = true;
                        }

                        // When dragging an event or a range, coming near an edge of EventsRect
                        // starts auto-scrolling through momentum, which Animate applies while the
                        // poke is held. Example: the pointer 20 px into the left margin gives
                        // amount −20 and +80 px/s, moving content right to reveal earlier times.
                        if (!willProcessTimelineMove)
                        {
                            if (sie.CurLocation.X < EventsRect.Left + KS.AutoScrollMargin || sie.CurLocation.X > EventsRect.Right - KS.AutoScrollMargin)
                            {
                                float amount = 0;
                                if (sie.CurLocation.X < EventsRect.Left + KS.AutoScrollMargin)
                                {
                                    amount = sie.CurLocation.X - (EventsRect.Left + KS.AutoScrollMargin);
                                }
                                else
                                {
                                    amount = sie.CurLocation.X - (EventsRect.Right - KS.AutoScrollMargin);
                                }
                                momentumPixelsPerSecond = amount * -KUI.AutoScrollFactor;
                                momentumPixelsPerSecond = Math.Min(Math.Max(-KUI.AutoScrollMaxPPS, momentumPixelsPerSecond), KUI.AutoScrollMaxPPS);
                            }
                            else
                            {
                                momentumPixelsPerSecond = 0;
                            }
                        }
					}
					else if (curPokeDragType == PokeDragType.VerticalDrag)
					{
						// Zoom comes from total vertical travel and scaleAtPokeStart, so it does
						// not drift over many moves. For example, 20 px up doubles, 40 up triples
						// and 20 down halves. It pivots on the poke's start x.
						if (verticalDeltaPixels != 0)
						{
							double totalDelta = sie.StartLocation.Y - sie.CurLocation.Y;

							double scaleMultiplier;
							if (totalDelta > 0)
							{
								// zooming in
								scaleMultiplier = 1 + (totalDelta / KUI.PixelsToDoubleScale);
							}
							else
							{
								// zooming out
								scaleMultiplier = 1 / (1 - (totalDelta / KUI.PixelsToDoubleScale));
							}
                            var verticalScale = Math.Min(Math.Max(scaleAtPokeStart * scaleMultiplier, KS.MinScale), KS.MaxScale);
                            ChangeScale(verticalScale, sie.StartLocation.X);
							NeedsAddToStage();
						}
					}
                }

                lastPokedPoint = sie.CurLocation;
                lastPokeEventTime = DateTime.UtcNow;
            }
		}

		/// <summary>
		/// True only for all-day events in the last layout. Any other event, including an all-day
		/// one that is not laid out, uses the normal snap.
		/// </summary>
		private bool IsEventVisibleAndAllDay(Guid eventId)
		{
			var rep = orderedEventReps.SingleOrDefault(rep => rep.ev.Id == eventId);
			return rep is {ev.IsAllDay: true};
		}

		/// <summary>
		/// The offset is the snapped pointer time minus the snapped time at poke start, so the
		/// event moves in whole snap steps; the next layout applies it. Requires hoveredEventId to
		/// be set.
		/// </summary>
		private void DragHoveredEvent(float x)
		{
			DateTime snappedDateTime;
            if (IsEventVisibleAndAllDay(hoveredEventId.Value))
            {
                snappedDateTime = GetSnappedDateTime(GetDateTime(x), 24 * 60);
            }
            else 
			{
				snappedDateTime = GetSnappedDateTime(GetDateTime(x));
			}

			draggedEventOffset = snappedDateTime - startDragTime;
            draggedEventId = hoveredEventId.Value;
            NeedsAddToStage();
        }

        /// <summary>
        /// Sets scale at once, with no easing. With x = c + (d + P)·s, keeping x fixed gives a
        /// Position change of −(s′/s − 1)·(xOrigin − c)/s′. Example: c 200, xOrigin 400, scale 100
        /// to 200: multiplier 1 and delta 200, so Position drops by 1 day. The time that had d + P
        /// = 2 now has 1, which is still 200 px from c.
        /// </summary>
        private void ChangeScale(double newScale, float xOrigin)
        {
            // Adjust the position so that the time under xOrigin stays in place while zooming
            var oldScale = scale;
            scale = newScale;
            var multiplier = (scale / oldScale) - 1;
            var delta = xOrigin - timeXCenter;
            Position -= multiplier * delta / scale;
            NeedsAddToStage();
        }

        /// <summary>
        /// Puts the now anchor at a quarter of the stage width and requests a rebuild.
        /// DrawTimescale reads the stage size on every rebuild, but timeXCenter only changes here.
        /// </summary>
        public Task RelayoutAsync()
		{
			timeXCenter = stage.Width * 0.25f;
			NeedsAddToStage();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Works out the visible time range and the layout rectangles (rows, timescale, events
		/// band) that the rest of the rebuild depends on. It then draws the background, year,
		/// month, day and hour rows and the now line. Text detail and tick density are chosen by
		/// comparing scale against the KS thresholds.
		/// </summary>
		private void DrawTimescale()
		{
			stage.FillColor = Color.Transparent;
			stage.StrokeColor = Color.LimeGreen;
			stage.StrokeWidth = 2;

			// The range of DateTimes that are on screen
			timescaleStartTime = GetDateTime(0);
			timescaleEndTime = GetDateTime(stage.Width);

			// The height of each row of the timescale depends on the current scale
			float yearHeight = (float)(Easing.LinearTransition(scale - KS.YearHeightMaxScale, KS.YearHeightMax, KS.YearHeightMin - KS.YearHeightMax, KS.YearHeightMinScale - KS.YearHeightMaxScale));
			float monthHeight = (float)(Easing.LinearTransition(scale - KS.MonthHeightMaxScale, KS.MonthHeightMax, KS.MonthHeightMin - KS.MonthHeightMax, KS.MonthHeightMinScale - KS.MonthHeightMaxScale));
			float dayHeight = (float)(Easing.LinearTransition(scale - KS.DayHeightMinScale, KS.DayHeightMin, KS.DayHeightMax - KS.DayHeightMin, KS.DayHeightMaxScale - KS.DayHeightMinScale));
			float hourHeight = (float)(Easing.LinearTransition(scale - KS.HourHeightMinScale, KS.HourHeightMin, KS.HourHeightMax - KS.HourHeightMin, KS.HourHeightMaxScale - KS.HourHeightMinScale));

			// In bottom layout the rows sit at the stage bottom, with HorizontalStrokeWidth of
			// room left above them for the top rule.
			float totalTimescaleHeight = yearHeight + monthHeight + dayHeight + hourHeight;
			float totalTimescaleTop;
			if (SmallToLarge)
			{
				totalTimescaleTop = stage.Height - totalTimescaleHeight - KS.HorizontalStrokeWidth;
			}
			else
			{
				totalTimescaleTop = KS.HorizontalStrokeWidth;
			}
			// The timescale leaves ToolbarWidth free on the right. The events band starts
			// full-width and is then cut to the space above or below the rows.
			RectangleF timescaleRect = new RectangleF(0, totalTimescaleTop, stage.Width - ToolbarWidth, stage.Height - totalTimescaleTop);
			TimescaleRect = timescaleRect;
			RectangleF yearRect = timescaleRect;
			RectangleF monthRect = timescaleRect;
			RectangleF dayRect = timescaleRect;
			RectangleF hourRect = timescaleRect;
			RectangleF eventsRect = new RectangleF(0, 0, stage.Width, stage.Height);

			if (SmallToLarge)
			{
				hourRect.Height = hourHeight;
				dayRect.Y = hourRect.Bottom;
				dayRect.Height = dayHeight;
				monthRect.Y = dayRect.Bottom;
				monthRect.Height = monthHeight;
				yearRect.Y = monthRect.Bottom;
				yearRect.Height = yearHeight;
				eventsRect.Height = hourRect.Top - eventsRect.Top;
			}
			else
			{
				yearRect.Height = yearHeight;
				monthRect.Y = yearRect.Bottom;
				monthRect.Height = monthHeight;
				dayRect.Y = monthRect.Bottom;
				dayRect.Height = dayHeight;
				hourRect.Y = dayRect.Bottom;
				hourRect.Height = hourHeight;
				eventsRect.Y = hourRect.Bottom;
				eventsRect.Height = eventsRect.Bottom - hourRect.Bottom;
			}

			// Blends between a one-row band (DefaultRowHeight) and all the room available. With
			// 200 px available, a mod of 0.5 gives 188 × 0.5 + 12 = 106. In bottom layout the band
			// keeps its bottom edge on the rows and shrinks from the top.
			float eventHeightForMod = (eventsRect.Height - KS.DefaultRowHeight) * (float)eventsHeightMod + KS.DefaultRowHeight;
			if (SmallToLarge)
			{
				eventsRect.Y = eventsRect.Bottom - eventHeightForMod;
				eventsRect.Height = eventHeightForMod;
			}
			else
			{
				eventsRect.Height = eventHeightForMod;
			}
            EventsRect = eventsRect;

			stage.StrokeWidth = 0;
			stage.FillColor = KC.Background;
			stage.CreateRectangle(timescaleRect, 0, 0).AddToLayer((int)Layer.Background);
			stage.StrokeWidth = KS.EventsRectBorderStroke;
			stage.StrokeColor = KC.Edge;
			stage.FillColor = Graphics.Color.Transparent;
			// Two vertical lines, one for the left edge and one for the right edge
			stage.CreatePath(PathBuilder.Create()
				.MoveTo(timescaleRect.X, timescaleRect.Y)
				.LineTo(timescaleRect.X, timescaleRect.Bottom)
				.MoveTo(timescaleRect.Right, timescaleRect.Y)
				.LineTo(timescaleRect.Right, timescaleRect.Bottom)
				.ClosePath()).AddToLayer((int)Layer.Border);

			if (KS.HorizontalStrokeWidth > 0)
			{
				stage.StrokeWidth = KS.HorizontalStrokeWidth;
				stage.CreatePath(PathBuilder.Create()
					.MoveTo(0, totalTimescaleTop)
					.LineTo(stage.Width, totalTimescaleTop)
					.ClosePath()).AddToLayer((int)Layer.Line);
			}

			// Opacity of the year shown next to the month names
			float yearOpacity = (float)(Easing.LinearTransition(scale - KS.MinScaleForYearWithMonthName, 0, 1, KS.FadeScaleYearWithMonthName));

            DateTime startDateTime;
			DateTime endDateTime;

			// yearOpacity rises from 0 at scale 5.8 to 1 at 10.8. The year row fades out at alpha
			// 1 − opacity while the year after month names fades in. Each year is labelled from
			// Jan 1 of the first visible year to the next Jan 1, with edges clamped 2 px inside
			// the stage so a partly visible year keeps its label. allowScaleToFit shrinks the text
			// instead of trimming it.
			if (yearOpacity < 1)
			{
				// Draw the year
				startDateTime = timescaleStartTime.Date;
				stage.FillColor = Color.FromArgb((int)((1 - yearOpacity) * 255), KC.TextYear);
				// Subtracting DayOfYear − 1 days lands on Jan 1.
				startDateTime += TimeSpan.FromDays( -(startDateTime.DayOfYear - 1));
				while (startDateTime < timescaleEndTime)
				{
					var x = GetX(startDateTime);
					endDateTime = new DateTime(startDateTime.Year, 12, 31) + TimeSpan.FromDays(1);
					var x2 = GetX(endDateTime);
					var left = Math.Max(x + 2, 2);
					var right = Math.Min(x2 - 2, stage.Width - 2);
                    DrawText($"{startDateTime.Year}", KLF.LeftJustifyAlways ? left : (left + right) / 2, yearRect.Center().Y, KLF.LeftJustifyAlways ? -1 : 0, 0, yearRect.Height * KS.TextHeightPercent, Layer.Year, right - left, true);
					startDateTime = endDateTime;
				}
			}

			if (scale >= KS.MinScaleForShortMonthInitial)
			{
				// Draw months
				// Start with first day of the month that came before this screen
				startDateTime = timescaleStartTime.Date;
				// Subtracting Day − 1 days lands on the 1st. Each pass then steps by the month's
				// day count to reach the next 1st.
				startDateTime += TimeSpan.FromDays(-(startDateTime.Day - 1));
				while (startDateTime < timescaleEndTime)
				{
					var x = GetX(startDateTime);
					endDateTime = startDateTime + TimeSpan.FromDays(DateTime.DaysInMonth(startDateTime.Year, startDateTime.Month));
					var x2 = GetX(endDateTime);
					stage.FillColor = KC.TextMonth;
					var left = Math.Max(x + 2, timescaleRect.X + 2);
					var right = Math.Min(x2 - 2, timescaleRect.Right - 2);
					var maxMonthWidth = right - left;

					// Below MinScaleForShortMonthName only the first letter of the abbreviated
					// name is shown. At MinScaleForFullMonthName and above the full name is used.
					if (scale < KS.MinScaleForShortMonthName)
					{
						// Just an initial for the month name
						var txt = startDateTime.ToString("MMM");
						txt = txt.Substring(0, 1);
                        DrawText(txt, KLF.LeftJustifyAlways ? left : (left + right) / 2, monthRect.Center().Y, KLF.LeftJustifyAlways ? -1 : 0, 0, monthRect.Height * KS.TextHeightPercent, Layer.MonthName);
					}
					else
					{
						string shortMonth;
						if (scale >= KS.MinScaleForFullMonthName)
						{
							shortMonth = startDateTime.ToString("MMMMM");
						}
						else
						{
							shortMonth = startDateTime.ToString("MMM");
						}
                        var textInfo = DrawText(shortMonth, left, monthRect.Center().Y, -1, 0, monthRect.Height * KS.TextHeightPercent, Layer.MonthName, maxMonthWidth);
						// The year follows the month only when the name fitted without trimming,
						// and it gets whatever width is left.
						if (yearOpacity > 0 && !textInfo.didTrim)
						{
							// Draw the year after the month name
							stage.FillColor = Color.FromArgb((int)(yearOpacity * 255), KC.TextMonth);
							var year = $" {startDateTime.Year}";
                            DrawText(year, left + textInfo.size.Width, monthRect.Center().Y, -1, 0, monthRect.Height * KS.TextHeightPercent, Layer.MonthName, maxMonthWidth - textInfo.size.Width);
						}
					}
					startDateTime = endDateTime;
				}
			}

			// Draw days, starting at midnight of the first day on screen
			startDateTime = timescaleStartTime.Date;

			while (startDateTime < timescaleEndTime)
			{
				var x = GetX(startDateTime);
				endDateTime = startDateTime + TimeSpan.FromDays(1);
				var x2 = GetX(endDateTime);

				if (startDateTime.DayOfWeek == DayOfWeek.Saturday || startDateTime.DayOfWeek == DayOfWeek.Sunday)
				{
					stage.FillColor = KC.TextWeekend;
				}
				else
				{
					stage.FillColor = KC.TextWeekday;
				}
				// Labels start 2 px right of the day boundary, clamped to the timescale, so the
				// first visible day keeps its label on screen.
				var left = Math.Max(x + 2, timescaleRect.X + 2);
				var right = Math.Min(x2, timescaleRect.Right - 2);

				if (scale >= KS.MinScaleForDayNumber)
				{
					// The more space there is, the more verbose the day text
					float dayNumberHeight = dayRect.Height * KS.TextHeightPercent;
					float dayNumberMaxWidth = right - left;

					// Detail levels, most verbose first: full weekday and date, abbreviated date,
					// 'day - weekday', then the day number alone.
					if (scale >= KS.MinScaleForDayFull)
					{
						DrawText(startDateTime.ToString("dddd, MMMM d, yyyy"), left, dayRect.Center().Y, -1, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
					}
					else if (scale >= KS.MinScaleForDayAbrev)
					{
						DrawText(startDateTime.ToString("ddd, MMM d, yyyy"), left, dayRect.Center().Y, -1, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
					}
					else if (scale >= KS.MinScaleForDayShort)
					{
						if (KLF.LeftJustifyAlways)
						{
							DrawText($"{startDateTime.Day} - {startDateTime.ToString("ddd")}", left, dayRect.Center().Y, -1, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
						}
						else
						{
							DrawText($"{startDateTime.Day} - {startDateTime.ToString("ddd")}", x + scale / 2, dayRect.Center().Y, 0, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
						}
					}
					else if (KLF.LeftJustifyAlways)
					{
						DrawText($"{startDateTime.Day}", left, dayRect.Center().Y, -1, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
					}
					else
					{
						DrawText($"{startDateTime.Day}", x + scale / 2, dayRect.Center().Y, 0, 0, dayNumberHeight, Layer.DayNumber, dayNumberMaxWidth);
					}
				}

				// Ticks appear at every day from MinScaleForDayTick, otherwise at Sundays from
				// MinScaleForWeekTick, and always at each month's 1st.
				bool willDrawTicks = scale >= KS.MinScaleForDayTick
				                     || (startDateTime.DayOfWeek == DayOfWeek.Sunday && scale >= KS.MinScaleForWeekTick)
				                     || startDateTime.Day == 1;

				if (willDrawTicks)
				{
					// Width is 1 for month and year starts, 0.75 for Sundays and 0.5 otherwise,
					// halved below the daily tick scale.
					var hoursHeightMod = startDateTime.DayOfYear == 1 ? 1 : startDateTime.Day == 1 ? 1 : startDateTime.DayOfWeek == DayOfWeek.Sunday ? 0.75f : 0.5f;
					if (scale < KS.MinScaleForDayTick)
					{
						// Thinner ticks when only weeks and months are marked
						hoursHeightMod *= 0.5f;
					}
					stage.StrokeWidth = hoursHeightMod;
					stage.CreatePath(PathBuilder.Create()
						.MoveTo(x, dayRect.Top)
						.LineTo(x, dayRect.Bottom)
						.ClosePath()).AddToLayer((int)Layer.DayTick);

					if (startDateTime.DayOfYear == 1)
					{
						// The first of the year also gets a tick in the year row
						stage.StrokeWidth = 1;
						stage.CreatePath(PathBuilder.Create()
							.MoveTo(x, yearRect.Y)
							.LineTo(x, yearRect.Bottom)
							.ClosePath()).AddToLayer((int)Layer.DayTick);
					}

					if (startDateTime.Day == 1)
					{
						// The first of the month also gets a tick in the month row
						stage.StrokeWidth = 1;
						stage.CreatePath(PathBuilder.Create()
							.MoveTo(x, monthRect.Y)
							.LineTo(x, monthRect.Bottom)
							.ClosePath()).AddToLayer((int)Layer.DayTick);
					}
				}

				if (scale >= KS.MinScaleForDayTick)
				{
					// Underline weekend days
					if ((startDateTime.DayOfWeek == DayOfWeek.Sunday || startDateTime.DayOfWeek == DayOfWeek.Saturday))
					{
						stage.StrokeWidth = 0.5f;
						stage.StrokeColor = KC.TextWeekend;
						stage.CreatePath(PathBuilder.Create()
							.MoveTo(x, hourRect.Top + 0.5f)
							.LineTo(GetX(startDateTime + TimeSpan.FromDays(1)), hourRect.Top + 0.5f)
							.ClosePath()).AddToLayer((int)Layer.DayTick);
						stage.StrokeColor = KC.Edge;
					}
				}

				startDateTime += TimeSpan.FromDays(1);

				// Jumping to the next 1st means only month-start work runs, avoiding a pass for
				// every day over ranges of years.
				if (dayRect.Height == 0)
				{
					// Without a day row, skip ahead to the next month
					while (startDateTime.Day != 1)
					{
						startDateTime += TimeSpan.FromDays(1);
					}
				}
			}

			// Runs hour by hour from midnight of the first visible day. Ticks are 1 px at midnight
			// and noon and 0.25 px at other hours.
			if (hourRect.Height > 0)
			{
				for (startDateTime = timescaleStartTime.Date; startDateTime < timescaleEndTime; startDateTime = endDateTime)
				{
					var x = GetX(startDateTime);
					endDateTime = startDateTime + TimeSpan.FromHours(1);
					var x2 = GetX(endDateTime);

					var midnightOffset = 0.25f;
					if (startDateTime.Hour % 12 == 0)
					{
						midnightOffset *= 4;
					}

					stage.StrokeWidth = midnightOffset;

					var hourHeight2 = hourRect.Height;

					stage.CreatePath(PathBuilder.Create()
						.MoveTo(x, hourRect.Top)
						.LineTo(x, hourRect.Top + hourHeight2)
						.ClosePath()).AddToLayer((int)Layer.HourTick);

					if (scale >= KS.MinScaleForHourNumber)
					{
						// With compression, night hours are 0.375 / 1.3125 ≈ 0.29 the width of day
						// hours, so their text level is chosen with scale × 0.3.
						var isCompressNightAndIsNightTime = KO.CompressNight && (startDateTime.Hour < 6 || startDateTime.Hour >= 22);
						float hourNumberHeight = hourRect.Height * KS.TextHeightPercent;
						float hourNumberMaxWidth = x2 - x;

						stage.FillColor = KC.Text;

						// Night hours are narrower, so they get less verbose text
						double effectiveScale = isCompressNightAndIsNightTime ? scale * 0.3 : scale;
						float effectiveNumberHeight = hourNumberHeight;
						var angle = 2f;
						string text;
						// In an English culture, 'h tt' gives '9 am', 'ht' gives '9a', and the
						// shortest level drops the designator letter to give '9'. Below
						// MinScaleForFullSizeHourNumber numbers are drawn at half height with a
						// smaller edge margin.
						if (effectiveScale >= KS.MinScaleForHourNumberFull)
						{
							text = startDateTime.ToString("h tt").ToLower();
						}
						else if (effectiveScale >= KS.MinScaleForHourNumberPlus)
						{
							text = startDateTime.ToString("ht").ToLower();
						}
						else
						{
							if (effectiveScale < KS.MinScaleForFullSizeHourNumber)
							{
								// Draw them smaller
								effectiveNumberHeight *= 0.5f;
								angle *= 0.35f;
							}

							text = startDateTime.ToString("ht");
							text = text.Substring(0, text.Length - 1);
						}

						// angle is used here as the horizontal margin from the hour's edges.
						var left = Math.Max(x + angle, timescaleRect.X + angle);
						var right = Math.Min(x2 - angle, timescaleRect.Right - angle);
						
						if (KLF.LeftJustifyAlways)
						{
							DrawText(text, left, hourRect.Center().Y, -1, 0, effectiveNumberHeight, Layer.HourNumber, right - left);
						}
						else
						{
							DrawText(text, x + (x2 - x) / 2, hourRect.Center().Y, 0, 0, effectiveNumberHeight, Layer.HourNumber, right - left);
						}
					}
				}
			}

			if (KS.HorizontalStrokeWidth > 0)
			{
				//
				// Draw the lines between the rows
				//
				stage.StrokeWidth = KS.HorizontalStrokeWidth;

				if (yearRect.Height > 0)
				{
					stage.CreatePath(PathBuilder.Create()
						.MoveTo(timescaleRect.X, yearRect.Bottom)
						.LineTo(timescaleRect.Right, yearRect.Bottom)
						.ClosePath()).AddToLayer((int)Layer.DayTick);
				}
				if (monthRect.Height > 0)
				{
					stage.CreatePath(PathBuilder.Create()
						.MoveTo(timescaleRect.X, monthRect.Bottom)
						.LineTo(timescaleRect.Right, monthRect.Bottom)
						.ClosePath()).AddToLayer((int)Layer.DayTick);
				}
				if (dayRect.Height > 0)
				{
					stage.CreatePath(PathBuilder.Create()
						.MoveTo(timescaleRect.X, dayRect.Bottom)
						.LineTo(timescaleRect.Right, dayRect.Bottom)
						.ClosePath()).AddToLayer((int)Layer.DayTick);
				}
				if (hourRect.Height > 0)
				{
					stage.CreatePath(PathBuilder.Create()
						.MoveTo(timescaleRect.X, hourRect.Bottom)
						.LineTo(timescaleRect.Right, hourRect.Bottom)
						.ClosePath()).AddToLayer((int)Layer.DayTick);
				}

			}

			//
			// Draw a line indicating where "now" is
			//
			var nowX = GetX(Now);
			stage.StrokeWidth = KS.StrokeNow;
			stage.StrokeColor = KC.Now;
            // The now line runs from the top of the events band to the bottom of the timescale.
            stage.CreatePath(PathBuilder.Create()
	            .MoveTo(nowX, EventsRect.Top)
	            .LineTo(nowX, timescaleRect.Bottom)
	            .ClosePath()).AddToLayer((int)Layer.Now);
		}

        /// <summary>
        /// Measures with the platform font choice from FontName.
        /// </summary>
        private SizeF MeasureText(string text, float fontSize)
        {
            return stage.PlatformGraphics.MeasureText(text, FontName, fontSize);
        }
        /// <summary>
        /// Works out the box implied by the alignment (x as the left edge, centre or right edge of
        /// maxWidth), clips it to bounds (the stage by default) and re-anchors x in the clipped
        /// box. Example: centred at x 10 with width 40 spans −10 to 30, is clipped to 0 to 30, and
        /// is drawn centred at 15 with width 30.
        /// </summary>
        private TextOutputInfo DrawTextWithinXBounds(string text, double x, double y, int xAlign, int yAlign, float fontSize, Layer layer, double maxWidth, bool allowScaleToFit = false, RectangleF? bounds = null, bool useElipsis = true, float angle = 0f)
        {
            if (bounds == null)
            {
                bounds = new RectangleF(0, 0, stage.Width, stage.Height);
            }
            float left;
            if (xAlign == -1)
            {
                left = (float)x;
            }
            else if (xAlign == 0)
            {
                left = (float)(x - maxWidth / 2);
            }
            else
            {
                left = (float)(x - maxWidth);
            }
            var right = (float)(left + maxWidth);
            left = (float)Math.Max(bounds.Value.Left, left);
            right = (float)Math.Min(bounds.Value.Right, right);
            maxWidth = right - left;
            if (xAlign == -1)
            {
                x = left;
            }
            else if (xAlign == 0)
            {
                x = left + (maxWidth / 2);
            }
            else
            {
                x = right;
            }
            return DrawText(text, x, y, xAlign, yAlign, fontSize, layer, maxWidth, allowScaleToFit, useElipsis, angle);
        }
        /// <summary>
        /// xAlign and yAlign of −1, 0 or 1 make (x, y) the left or top edge, the centre, or the
        /// right or bottom edge; other values throw. With a maxWidth the text is shortened from the
        /// end until it fits, or with allowScaleToFit the font is scaled down once instead. size,
        /// rect and textOutput are set only when something is drawn.
        /// </summary>
        private TextOutputInfo DrawText(string text, double x, double y, int xAlign, int yAlign, float fontSize, Layer layer, double? maxWidth = null, bool allowScaleToFit = false, bool useElipsis = true, float angle = 0f, object colliderTag = null)
        {
            var textOutputInfo = new TextOutputInfo();

            // A width of zero or less means no room, so nothing is measured or drawn.
            if (maxWidth != null && maxWidth <= 0)
            {
                // There is no room for any text
                textOutputInfo.didTrim = true;
                return textOutputInfo;
            }

            var xPos = 0.0f;
            var yPos = 0.0f;


            var originalText = text;

            SizeF textSize;
            // With an ellipsis the first trim drops two characters and adds '…', so each step is
            // one character shorter: 'October' becomes 'Octob…', then 'Octo…'. Trimming stops when
            // dropCount reaches the text length.
            int dropCount = useElipsis ? 2 : 1;
            while (true)
            {
                textSize = MeasureText(text, fontSize);
                if (maxWidth == null || textSize.Width <= maxWidth || dropCount >= originalText.Length)
                {
                    break;
                }

                if (allowScaleToFit)
                {
                    // Scales the font by (maxWidth − 0.1) / width, so 100 px text in 80 px gets a
                    // factor of 0.799, then measures once more.
                    var fontSizeMultiplier = (float)((maxWidth.Value - 0.1f) / textSize.Width);
                    fontSize *= fontSizeMultiplier;
                    textSize = stage.PlatformGraphics.MeasureText(text, FontName, fontSize);
                    break;
                }

                textOutputInfo.didTrim = true;
                text = originalText.Substring(0, originalText.Length - dropCount);
                text = text.TrimInvalidUnicodeCharacters();
                if (useElipsis)
                {
                    text += "…";
                }
                dropCount += 1;
            }

            // If trimming ran out of characters and the text still does not fit, nothing is drawn.
            // didTrim is true, but rect and textOutput stay unset.
            if (maxWidth != null && maxWidth < textSize.Width)
            {
                return textOutputInfo;
            }

            switch (xAlign)
            {
                case -1:
                    xPos = 0;
                    break;
                case 0:
                    xPos = -textSize.Width / 2;
                    break;
                case 1:
                    xPos = -textSize.Width;
                    break;
                default:
                    throw new Exception("xAlign must be -1, 0, or 1");
            }

            switch (yAlign)
            {
                case -1:
                    yPos = 0;
                    break;
                case 0:
                    yPos = -textSize.Height / 2;
                    break;
                case 1:
                    yPos = -textSize.Height;
                    break;
                default:
                    throw new Exception("yAlign must be -1, 0, or 1");
            }


            textOutputInfo.size = textSize;
            textOutputInfo.rect = new RectangleF((float)(x + xPos), (float)(y + yPos), textSize.Width, textSize.Height);
            textOutputInfo.textOutput = text;

            // With a tag, a rectangle collider matching the text rect, rotated by angle, makes the
            // label hit-testable. Event labels pass their Event as the tag.
            if (colliderTag != null)
            {
                stage.CreateText(new PointF((float)(x + xPos), (float)(y + yPos)), FontName, fontSize, text, angle).WithRectCollider(textOutputInfo.rect, angle).WithInteraction(colliderTag).AddToLayer((int)layer);
            }
            else
            {
                stage.CreateText(new PointF((float)(x + xPos), (float)(y + yPos)), FontName, fontSize, text, angle).AddToLayer((int)layer);
            }

            return textOutputInfo;
        }

        /// <summary>
        /// Result of DrawText: the measured size and placed rect of the drawn text, the possibly
        /// shortened string, and whether any shortening happened.
        /// </summary>
        private class TextOutputInfo
        {
            public SizeF size;
            public RectangleF rect;
            public string textOutput;
            public bool didTrim;
        }

		/// <summary>
		/// Timeline-local copy of a calendar entry or of the placeholder. Start and End are mutable
		/// so the drag offset can be applied to a freshly fetched copy.
		/// </summary>
		private class Event
		{
			public Guid Id;
			public string Summary;
			public string Detail;
			public DateTime Start;
			public DateTime End;
			public AttachmentSourceInfo ThoughtOrLink;
			public WelreLio.Graphics.Color? Color;
			public bool IsDismissed;

			public readonly bool IsAllDay;
			public Event(Guid id, string summary, string description, DateTime start, DateTime end, AttachmentSourceInfo thoughtOrLink, bool isAllDay, WelreLio.Graphics.Color? color, bool isDismissed)
			{
				Id = id;
				Summary = summary;
				Detail = description;
				Start = start;
				End = end;
				ThoughtOrLink = thoughtOrLink;
                IsAllDay = isAllDay;
				Color = color;
                IsDismissed = isDismissed;
			}

			/// <summary>
			/// Formatted with GetEventTimeString's defaults: weekday included, no year, long form.
			/// </summary>
			public string TimeString
			{
				get
				{
					return Timeline.GetEventTimeString(Start, End, IsAllDay);
				}
			}
			
			/// <summary>
			/// Color for events without an explicit one: a source thought's foreground color, else
			/// its background, else a source link's color, each read after ApplyInheritance fills
			/// cached values from the type tree. Otherwise it is KC.EventLine.
			/// </summary>
			public async Task<Graphics.Color> GetDefaultColorAsync(BrainContext brainContext)
			{
				if (ThoughtOrLink != null)
				{
					if (ThoughtOrLink.SourceType == Attachment.EntityType.Thought)
					{
						var thought = (await brainContext.GetThoughtAsync(ThoughtOrLink.Id)).Thought;
						if (thought != null)
                        {
                            (await brainContext.GetThoughtTypeTreeAsync()).ApplyInheritance(thought);
                            if (thought.CachedForegroundColor != null)
                            {
                                return thought.CachedForegroundColor.Value;
                            }
                            if (thought.CachedBackgroundColor != null)
                            {
                                return thought.CachedBackgroundColor.Value;
                            }
                        }
                    }
                    else if (ThoughtOrLink.SourceType == Attachment.EntityType.Link)
                    {
                        var link = (await brainContext.GetLinkAsync(ThoughtOrLink.Id, true)).Link;
                        if (link != null)
                        {
                            (await brainContext.GetLinkTypeTreeAsync()).ApplyInheritance(link);
                            if (link.CachedColor != null)
                            {
                                return link.CachedColor.Value;
                            }
                        }
                    }
                }
                return KC.EventLine;
			}
		}
		/// <summary>
		/// Layout and drawing of one event. CalculateLocation sets the x range, row and label
		/// position from earlier reps in orderedEventReps. DrawAsync then draws the label, line,
		/// caps and, when highlighted, the details box.
		/// </summary>
		private class EventRep
		{
            private static readonly float SqrtOfTwo = (float)Math.Sqrt(2);

            /// <summary>
            /// Horizontal footprint of one label line: at 45° a 10.8 px tall line covers 10.8 × √2
            /// ≈ 15.3 px. Labels are kept at least that plus TextMargin, about 17.3 px, apart.
            /// </summary>
            private static readonly float TextWidth = KO.AngledText ? KS.EventTextHeight * SqrtOfTwo : KS.EventTextHeight;
            private static readonly float MinSpaceBetweenEvents = TextWidth + KS.TextMargin;

			public Event ev;
			private Timeline timeline;

			public float xStart;
			public float xEnd;
			public int rowNumber;

            private bool isTextShowing;
            private float xText;
            private float xTextNormalized;
			private RectangleF mainRect;
            public int eventIndexInList;

            /// <summary>
            /// For angled labels, shifts row r left by r × EventLineHeight × √2 so labels starting
            /// on different rows can be spaced along one axis. Row 2 gives about −19.8.
            /// </summary>
            float GetTextNormalizationOffset()
            {
				if (!KO.AngledText) { return 0; }
	            return -rowNumber * KS.EventLineHeight * SqrtOfTwo;
            }

			public EventRep(Event ev, Timeline timeline)
			{
				this.ev = ev;
				this.timeline = timeline;
			}

			/// <summary>
			/// Requires eventIndexInList to be set and all earlier reps to be placed. Zero-length
			/// events (End ≤ Start) get the width of 15 minutes, capped at bufferWidth + 1 px. Rows
			/// are searched only for events wider than TextMargin or at scale above 10; narrower
			/// ones share row 0. Events ending at or left of x 0 show no label.
			/// </summary>
			public void CalculateLocation(RectangleF eventsRect)
			{
                // The first thing we need to do is layout the rows
                var bufferWidth = 0.53999996f;
                xStart = timeline.GetX(ev.Start);
                xEnd = ev.End > ev.Start ? timeline.GetX(ev.End) : Math.Min(timeline.GetX(ev.Start + TimeSpan.FromMinutes(15)), xStart + bufferWidth + 1);

                if (xEnd - xStart > KS.TextMargin || timeline.Scale > 10)
                {
                    rowNumber = FindAvailableEventRow(xStart, xEnd);
                }
                else
                {
                    rowNumber = 0;
                }

                // Show the text if the event is wide enough or highlighted
                if (xEnd - xStart > bufferWidth || ev.Id == timeline.HighlightedEventId)
                {
                    // Make room after the text of the last event that shows its text
                    if (xEnd > 0)
                    {
                        // Walks back to the nearest earlier rep that shows a label and, in
                        // normalized coordinates, pushes this label right until it is
                        // MinSpaceBetweenEvents past that one. The label shows only if it still
                        // starts before xEnd, except for the highlighted event, which always
                        // shows.
                        var mLeftX = Math.Max(eventsRect.X, xStart);
                        var mTextNormalizationOffset = GetTextNormalizationOffset();

                        for (int i = 1; i <= eventIndexInList; i++)
                        {
                            var lastRep = timeline.orderedEventReps[eventIndexInList - i];
                            if (lastRep.isTextShowing)
                            {
                                if (lastRep.xTextNormalized + MinSpaceBetweenEvents > mLeftX + mTextNormalizationOffset)
                                {
                                    mLeftX = lastRep.xTextNormalized + MinSpaceBetweenEvents - mTextNormalizationOffset;
                                }
                                break;
                            }
                        }

                        if (mLeftX < xEnd)
                        {
                            isTextShowing = true;
                            xText = mLeftX;
                            xTextNormalized = xText + mTextNormalizationOffset;
                        }
                        else if (ev.Id == timeline.HighlightedEventId)
                        {
                            isTextShowing = true;
                            xText = mLeftX;
                            xTextNormalized = xText + mTextNormalizationOffset;
                        }
                        else
                        {
                            isTextShowing = false;
                        }
                    }
                    else
                    {
                        isTextShowing = false;
                    }
                }

                // Row centres stack away from the band edge in EventLineHeight steps with a 2 px
                // gap. In bottom layout row 0 is centred 5.5 px above the band's bottom and row 1
                // 12.5 px above it.
                var att = (rowNumber + 0.5f) * KS.EventLineHeight;

                float y;
                if (timeline.SmallToLarge)
                {
                    y = eventsRect.Bottom - att - 2;
                }
                else
                {
                    y = eventsRect.Top + att + 2;
                }


                // mainRect is the hit and anchor box of the line, EventLineHeight tall and centred
                // on y.
                mainRect = new RectangleF(xStart, y - (KS.EventLineHeight / 2), xEnd - xStart, KS.EventLineHeight);
            }

			/// <summary>
			/// Scanning down from row 5, returns one above the first occupied row it meets, or 0 if
			/// rows 0–5 are all free, so gaps below the highest occupied row are not reused.
			/// Example: rows 0 and 2 taken gives 3. If row 5 is taken, it returns the first free
			/// row from 5 upward.
			/// </summary>
			private int FindAvailableEventRow(float rowXStart, float rowXEnd)
			{
				// First search downward from row 5 for the lowest free row
                for (int i = 5; ; i--)
				{
					if (i == -1 || FindIntersectingEventRep(rowXStart, rowXEnd, i) != null)
					{
						if (i == 5)
						{
							break;
						}
						return i + 1;
					}
                }

				var startSearchMiddle = 5;
				for (int i = startSearchMiddle; ; i++)
				{
					var eventRep = FindIntersectingEventRep(rowXStart, rowXEnd, i);
					if (eventRep == null)
					{
						return i;
					}
				}
			}

			/// <summary>
			/// Checks only earlier reps (lower index) on the given row, scanning from the most
			/// recent back. Two ranges overlap when either start lies inside the other, with a 0.1
			/// px tolerance, so ranges that only touch do not collide.
			/// </summary>
			private EventRep FindIntersectingEventRep(float rowXStart, float rowXEnd, int row)
			{

                for (int i = eventIndexInList - 1; i >= 0; i--)
                {
	                var eventRep = timeline.orderedEventReps[i];
	                if (row == eventRep.rowNumber)
	                {
		                if (eventRep.xStart <= rowXStart && (eventRep.xEnd - 0.1f) > rowXStart)
		                {
			                return eventRep;
		                }
		                if (rowXStart <= eventRep.xStart && (rowXEnd - 0.1f) > eventRep.xStart)
		                {
			                return eventRep;
		                }
	                }
                }
				return null;
			}

			/// <summary>
			/// Alpha starts at 255, drops to 92 when another event is highlighted, is halved for
			/// dismissed events and divided by 3 for forgotten source thoughts. A dimmed,
			/// dismissed, forgotten event gets 92 / 2 / 3 = 15 with integer division. The fixed
			/// label offsets are flipped vertically in bottom layout.
			/// </summary>
			public async Task DrawAsync(RectangleF eventsRect)
			{
                var att = mainRect.Center().Y;

                float attXOffset;
                float attYOffset;
                if (KO.AngledText)
                {
                    attYOffset = 12.679999f;
                    attXOffset = 2.6999998f;
                }
                else
                {
                    attYOffset = 5.5f;
                    attXOffset = -1.0799999f;
                }

                if (timeline.SmallToLarge)
                {
                    attYOffset *= -1;
                }

                TextOutputInfo textInfo = null;
                var attributeValue = 255;

				// Dim the events that are not highlighted
				if (timeline.HighlightedEventId != null && timeline.HighlightedEventId != ev.Id)
				{
					attributeValue = 92;
				}

                if (ev.IsDismissed)
                {
                    attributeValue /= 2;
                }

                // Label room is the band space beyond the line minus 4 px. A 45° label of length L
                // rises L / √2, so the allowed length is that room × √2.
                if (isTextShowing)
                {
                    float capacity;
                    if (timeline.SmallToLarge)
                    {
                        capacity = mainRect.Top - eventsRect.Top;
                    }
                    else
                    {
                        capacity = eventsRect.Bottom - mainRect.Bottom;
                    }
                    capacity -= 4;
                    float textWidth = KO.AngledText ? capacity * SqrtOfTwo : capacity;

                    var text = ev.Summary;
					// With a source, the label combines its title and the summary. With
					// ShowThoughtOrLinkNameAlways it becomes 'title - summary', or just the title
					// if the summary is empty; otherwise the title only replaces an empty summary.
					// Nothing changes when the title equals the summary.
					if (ev.ThoughtOrLink != null)
					{
						var thought = (await timeline.brainContext.GetThoughtAsync(ev.ThoughtOrLink.Id)).Thought;
						if (thought?.ForgottenDateTime != null)
						{
							attributeValue /= 3;
						}

                        var summary = (await timeline.brainContext.GetContentTitleAsync(ev.ThoughtOrLink)).Item;
                        if (summary != text)
                        {
	                        if (timeline.ShowThoughtOrLinkNameAlways)
	                        {
		                        if (text.Length > 0)
                                {
                                    text = $"{summary} - {text}";
                                }
                                else
                                {
                                    text = summary;
                                }
	                        }
	                        else if (text.Length == 0)
	                        {
		                        text = summary;
	                        }
                        }
                    }

                    timeline.Stage.FillColor = Graphics.Color.FromArgb(attributeValue, KC.EventText);
                    if (!KO.AngledText)
                    {
                        textInfo = timeline.DrawText(text, xText + attXOffset, att + attYOffset, -1, -1, KS.EventTextHeight, Layer.EventText, textWidth, false, true, (float)(Math.PI / 2), ev);
                    }
                    else
                    {
                        textInfo = timeline.DrawText(text, xText + attXOffset, att + attYOffset, -1, -1, KS.EventTextHeight, Layer.EventText, textWidth, false, true, (float)(Math.PI / 4), ev);
                        // A null textOutput means the label did not fit and was not drawn, so no
                        // connector is added. The connector runs 6 px up and right at 45° from the
                        // line.
                        if (textInfo.textOutput != null)
                        {
                            timeline.Stage.StrokeWidth = KS.EventTextConnectStroke;
                            timeline.Stage.StrokeColor = Graphics.Color.FromArgb(attributeValue, KC.EventLine);
                            // No collider, this only connects the text to the event line
                            timeline.Stage.CreatePath(PathBuilder.Create()
                                          .MoveTo(xText + 2, att)
                                          .LineTo(xText + 2 + KS.ConnectorLineLength, att - KS.ConnectorLineLength)
                                          .ClosePath()).AddToLayer((int)Layer.EventBackground);
                        }
                    }
                }

                Graphics.Color lineColor;
                if (ev.Color != null)
                {
                    lineColor = ev.Color.Value;
                }
                else
                {
                    lineColor = await ev.GetDefaultColorAsync(timeline.brainContext);
                }
                // The shadow color keeps alpha and halves each RGB channel, so (200, 100, 50)
                // becomes (100, 50, 25). It colors the end caps.
                var shadowColor = Graphics.Color.FromArgb(lineColor.A, lineColor.R / 2, lineColor.G / 2, lineColor.B / 2);

                RectangleF collider;
                // Lines wider than the cap size get a thin line with mainRect as collider plus
                // thick caps at both ends. Shorter ones are a single thick segment.
                if (xEnd - xStart > KS.EventLineCapSize)
                {
                    timeline.Stage.StrokeWidth = KS.EventLineStroke;
                    timeline.Stage.StrokeColor = Graphics.Color.FromArgb(attributeValue, lineColor);
                    timeline.Stage.CreatePath(PathBuilder.Create()
                    .MoveTo(xStart, att)
                    .LineTo(xEnd, att)
                    .ClosePath()).WithRectCollider(mainRect).WithInteraction(ev).AddToLayer((int)Layer.EventBackground);

                    timeline.Stage.StrokeColor = Graphics.Color.FromArgb(attributeValue, shadowColor);
                    timeline.Stage.StrokeWidth = KS.EventLineCapStroke;

                    // Caps at both ends of the line
                    timeline.Stage.CreatePath(PathBuilder.Create()
                    .MoveTo(xStart, att)
                    .LineTo(xStart + KS.EventLineCapSize, att)
                    .MoveTo(xEnd - KS.EventLineCapSize, att)
                    .LineTo(xEnd, att)
                    .ClosePath()).AddToLayer((int)Layer.EventBackground);
                }
                else
                {
                    timeline.Stage.StrokeColor = Graphics.Color.FromArgb(attributeValue, shadowColor);
                    timeline.Stage.StrokeWidth = KS.EventLineCapStroke;
                    collider = mainRect;
					// Widen the collider by a pixel on each side so short events are easier to hit
                    collider.X -= 1;
                    collider.Width += 2;
                    timeline.Stage.CreatePath(PathBuilder.Create()
                    .MoveTo(xStart, att)
                    .LineTo(xEnd, att)
                    .ClosePath()).WithRectCollider(collider).WithInteraction(ev).AddToLayer((int)Layer.EventBackground);
                }

                // textInfo is set only when a label was attempted, and the details box is placed
                // from it.
                if (timeline.HighlightedEventId == ev.Id)
                {
					if (textInfo != null)
					{
                        await DrawEventDetailsAsync(textInfo, eventsRect.Top);
                    }
                }
			}

			/// <summary>
			/// Box width is the wider of the summary and the time string plus margins, plus one
			/// text height when angled, capped at 400. Lines: the source title if there is one, the
			/// summary if not empty, then the time. Height is 12.8 × lines + 2, so 40.4 for three
			/// lines.
			/// </summary>
			private async Task DrawEventDetailsAsync(TextOutputInfo eventNameTextInfo, float rectTop)
			{
				var width = Math.Max(MeasureTextWidth(ev.Summary), MeasureTextWidth(ev.TimeString)) + KS.TextMargin * 2;
                if (KO.AngledText)
                {
                    width += KS.EventTextHeight;
                }
                width = Math.Min(width, KS.MaxEventDetailsWidth);


				string thoughtOrLinkName = null;
				var showThoughtOrLinkName = ev.ThoughtOrLink != null;
                if (showThoughtOrLinkName)
                {
                    thoughtOrLinkName = (await timeline.brainContext.GetContentTitleAsync(ev.ThoughtOrLink)).Item;
                }

                var showDescription = ev.Summary.Length > 0;
				var lineCount = 1 + (showDescription ? 1 : 0) + (showThoughtOrLinkName ? 1 : 0);
                var height = (KS.EventTextHeight + KS.EventTextSpacing) * lineCount + KS.TextMargin;

				// The top starts at the label's highest point, its width / √2 above its rect when
				// angled. It is then clamped to at least EventDetailsMargin below the band top and
				// at most high enough for the box to sit above the line; if both cannot hold, the
				// second one wins.
				var top = eventNameTextInfo.rect.Top;
				if (KO.AngledText)
				{
                    top -= eventNameTextInfo.size.Width / SqrtOfTwo;
                }
				else
				{
	                top -= eventNameTextInfo.size.Width;
                }
                var constrainedTop = Math.Min(Math.Max(rectTop + KS.EventDetailsMargin, top), mainRect.Top - height - KS.EventDetailsMargin);


                var left = eventNameTextInfo.rect.X + KS.EventDetailsMargin;
                // When angled, left moves right by the vertical distance between the label rect
                // top and the box bottom, plus a fixed offset, so the box lines up with the
                // slanted label.
                if (KO.AngledText)
                {
                    // Follow the slant of the text
                    left += (eventNameTextInfo.rect.Y - constrainedTop - height);
                    left += 17.819998f;
                }
                else
                {
                    left += KS.EventTextHeight;
                }

	            // Drawn twice: an outline pass with a stroke 1 px wider, then the background fill
	            // with the base stroke, leaving a thin rim in the outline color.
	            timeline.Stage.FillColor = Color.Transparent;
                timeline.Stage.StrokeColor = KC.EventsDetailsOutline;
                timeline.Stage.StrokeWidth = KS.EventDetailsStrokeWidth + 1;
	            DrawRoundedParallelogram(left, constrainedTop, width, height, KS.EventDetailsStrokeWidth);
                timeline.Stage.FillColor = KC.EventsDetailsBackground;
	            timeline.Stage.StrokeColor = KC.EventsDetailsBackground;
                timeline.Stage.StrokeWidth = KS.EventDetailsStrokeWidth;
	            DrawRoundedParallelogram(left, constrainedTop, width, height, KS.EventDetailsStrokeWidth);

                var lineNum = 0;
                
                timeline.Stage.FillColor = KC.EventsDetailsTitleText;
                if (showThoughtOrLinkName)
                {
                    DrawTextInsideParallelogram(left, constrainedTop, width, height, lineNum++, thoughtOrLinkName);
                }
                
                timeline.Stage.FillColor = KC.EventsDetailsText;
                if (showDescription)
                {
                    DrawTextInsideParallelogram(left, constrainedTop, width, height, lineNum++, ev.Summary);
                }

                DrawTextInsideParallelogram(left, constrainedTop, width, height, lineNum++, ev.TimeString);
            }

			private float MeasureTextWidth(string text)
			{
				var spaceEndedText = text;
                return timeline.stage.PlatformGraphics.MeasureText(spaceEndedText, this.timeline.FontName, KS.EventTextHeight).Width;
            }

			/// <summary>
			/// Line n sits n × 12.8 px below the top plus TextMargin. When angled its x starts
			/// height − n × 12.8 from left, minus half a text height, following the parallelogram's
			/// 1:1 slant.
			/// </summary>
			private void DrawTextInsideParallelogram(float left, float top, float width, float height, int lineNum, string text)
			{
				var xOne = KO.AngledText ? height : 0;
				var yOne = KS.EventTextHeight + KS.EventTextSpacing;
				xOne -= KO.AngledText ? lineNum * yOne : 0;

				var xTwo = lineNum * yOne;
				float xPos = left + xOne + KS.TextMargin - (KO.AngledText ? KS.EventTextHeight / 2 : 0);
				var yPos = top + xTwo + KS.TextMargin;
                timeline.DrawText(text, xPos, yPos, -1, -1, KS.EventTextHeight, Layer.DetailsText, width - KS.TextMargin * 2);
            }

			/// <summary>
			/// Insets by half the stroke width on each side so the stroke stays within the given
			/// box. With angled text the top edge is shifted right by the inset height, which makes
			/// a 45° parallelogram. The path starts and ends at the bottom middle.
			/// </summary>
			private void DrawRoundedParallelogram(float left, float top, float width, float height, float roundingRadius)
			{
				left += roundingRadius / 2;
				top += roundingRadius / 2;
				width -= roundingRadius;
				height -= roundingRadius;

				var slant = KO.AngledText ? height : 0;

				var right = left + width;
				var bottom = top + height;

				timeline.stage.CreatePath(PathBuilder.Create()
				.MoveTo(left + width / 2, bottom) // Bottom middle
				.LineTo(left, bottom) // Bottom left
				.LineTo(left + slant, top) // Top left
				.LineTo(right + slant, top) // Top right
				.LineTo(right, bottom) // Bottom right
				.LineTo(left + width / 2, bottom) // Bottom middle
				.ClosePath())
				.AddToLayer((int)Layer.DetailsBackground);
			}
		}

		/// <summary>
		/// Numeric layer ids passed to AddToLayer. EventHighlight is fixed at 1000, so the event,
		/// details and hover layers after it (1001 onward) are numerically separate from the
		/// timescale layers.
		/// </summary>
		private enum Layer
		{
			Background,
			Title,
			DayFill,
			HourFill,
			DayTick,
			HourTick,
			Line,
			HourNumber,
			DayHighlight,
			DayName,
			DayNumber,
			WeekNumber,
			MonthName,
			Year,
			Border,
            Now,
			EventHighlight = 1000,
			EventBackground,
			EventText,
			DetailsBackground,
			DetailsText,
			HoverBackground,
			HoverText,
			HoverLine,
			Debug
		}
	}
}
