/*
 * Holds a guided tour through thoughts as an ordered list of sections, each an array of thought
 * ids with its own cursor. SectionNum selects the current section and that section's ItemNum
 * selects the current item. Move advances or retreats one item across section boundaries.
 * FilterUnavailableItemsAsync asks the brain for every referenced thought, drops the ones it does
 * not return and repositions the cursors. The static serializer reads and writes the tour as JSON
 * with default System.Text.Json options. With those options the public fields SectionNum and
 * ItemNum are not serialized, so a loaded tour starts at section 0, item 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelreLio.Core.Response;

namespace WelreLio.Client.Attachments.BrainTour
{
    public class BrainTourAttachment
    {
        public const string FileExtension = ".braintour";

        public string    Name        { get; set; }
        public string    Description { get; set; }
        public Section[] Sections    { get; set; }

        public int SectionNum;

        [JsonIgnore]
        public bool IsAtEnd => SectionNum == Sections.Length - 1 && Sections[SectionNum].ItemNum == Sections[SectionNum].Items.Length - 1;

        [JsonIgnore]
        public bool IsAtStart => SectionNum == 0 && Sections[SectionNum].ItemNum == 0;

        [JsonIgnore]
        public int Length
        {
            get
            {
                var len = 0;
                foreach(var section in Sections) len += section.Items.Length;
                return len;
            }
        }

        /// <summary>
        /// Only the sign of delta matters: Move(5) advances exactly one item, just like Move(1). At
        /// a section's last item, a forward move enters the next section at item 0, replacing
        /// whatever cursor it had. A backward move from item 0 lands on the previous section's last
        /// item.
        /// </summary>
        public void Move(int delta)
        {
            if((delta > 0 && IsAtEnd) || (delta < 0 && IsAtStart) || delta == 0) return;
            if(delta > 0)
            {
                if(Sections[SectionNum].ItemNum < Sections[SectionNum].Items.Length - 1)
                {
                    Sections[SectionNum].ItemNum++;
                }
                else
                {
                    SectionNum++;
                    Sections[SectionNum].ItemNum = 0;
                }
            }
            else
            {
                if(Sections[SectionNum].ItemNum > 0)
                {
                    Sections[SectionNum].ItemNum--;
                }
                else
                {
                    SectionNum--;
                    Sections[SectionNum].ItemNum = Sections[SectionNum].Items.Length - 1;
                }
            }
        }

        [JsonIgnore]
        public Guid CurrentItemId => Sections[SectionNum].Items[Sections[SectionNum].ItemNum];

        [JsonIgnore]
        public Guid NextItemId => Sections[SectionNum].ItemNum >= Sections[SectionNum].Items.Length - 1 ? Guid.Empty : Sections[SectionNum].Items[Sections[SectionNum].ItemNum + 1];

        [JsonIgnore]
        public Guid PreviousItemId => Sections[SectionNum].ItemNum <= 0 ? Guid.Empty : Sections[SectionNum].Items[Sections[SectionNum].ItemNum - 1];

        /// <summary>
        /// Removes every item whose thought is not returned by welrelio and returns true only when
        /// something was removed.
        /// </summary>
        public async Task<bool> FilterUnavailableItemsAsync(BrainContext brainContext)
        {
            // Collecting into a HashSet removes duplicate ids, so each thought is requested once.
            var targetIds = new HashSet<Guid>();
            foreach(var section in Sections)
                foreach(var item in section.Items)
                    targetIds.Add(item);

            var response = await brainContext.GetThoughtsAsync(targetIds, brainContext.IncludeForgottenThoughts, brainContext.ShouldHidePrivateThoughts);
            var receivedIds = new HashSet<Guid>();
            receivedIds.UnionWith(response.Thoughts.Select(t => t.Id));

            targetIds.ExceptWith(receivedIds);
            // Nothing is missing, so the tour is left untouched and false is returned.
            if(targetIds.Count == 0) return false;

            foreach(var section in Sections)
            {
                var newItems        = section.Items.ToList();
                var removedItemsNum = 0;
                // The cursor shifts back by the number of removed items at or before it. With
                // Items [A,B,C,D], ItemNum 2 and B missing, ItemNum becomes 1 and still points at
                // C. If the current item itself is removed, the cursor lands on the item before
                // it, and it is floored at 0.
                for(var i = 0; i <= section.ItemNum; i++)
                    if(targetIds.Contains(section.Items[i]))
                        removedItemsNum++;
                    
                section.ItemNum = Math.Max(0, section.ItemNum - removedItemsNum);
                newItems.RemoveAll(item => targetIds.Contains(item));
                section.Items = newItems.ToArray();
            }

            // Sections left with no items are dropped; the position follows the current section,
            // or the next remaining one when the current section was emptied.
            var keptBeforeNum = Sections.Take(SectionNum).Count(s => s.Items.Length > 0);
            Sections   = Sections.Where(s => s.Items.Length > 0).ToArray();
            // For example, with sections [empty, S1, S2] and SectionNum 2, keptBeforeNum is 1, so
            // the cursor stays on S2. If every section is emptied, Sections becomes empty and
            // SectionNum is 0.
            SectionNum = Math.Max(0, Math.Min(keptBeforeNum, Sections.Length - 1));
            
            return true;
        }
    }
    
    public static class BrainTourAttachmentSerializer
    {
        public static BrainTourAttachment ReadBrainTourAttachmentAsync(Stream stream)
        {
            // Disposing the StreamReader also disposes the passed stream. The method runs
            // synchronously and returns null for a JSON literal null.
            using var sr = new StreamReader(stream);
            return JsonSerializer.Deserialize<BrainTourAttachment>(sr.ReadToEnd());
        }

        public static void WriteBrainTourAttachment(this BrainTourAttachment tourAttachment,
                                                    StreamWriter      sw)
        {
            // The writer is flushed but not disposed, so the caller keeps ownership of it and of
            // its stream.
            var result = JsonSerializer.Serialize(tourAttachment);
            sw.Write(result);
            sw.Flush();
        }
    }
}
