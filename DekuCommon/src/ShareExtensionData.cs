using System;
using System.Collections.Generic;
using System.Linq;

namespace DekuCommon
{
    public class SharedData
    {
        public string? Name { get; set; }
        public string Url { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsTempFile { get; set; }
    }

    public class SharedDataSet
    {
        public List<SharedData> SharedDataList { get; set; }

        public void AddSharedData(SharedData sharedData)
        {
            if (SharedDataList == null)
            {
                SharedDataList = new List<SharedData>();
            }
            SharedDataList.Add(sharedData);
        }

        /// <summary>
        /// Removes duplicate items from the SharedDataList. 
        /// Duplicates are the items with the same Name, URL, Timestamp and IsTempFile values.
        /// There is a special case where the Url for some items are downloaded temp files.
        /// In this case, the item is considered a duplicate if the corresponding web url has been downloaded to a temp file with the same timestamp.
        /// </summary>
        /// <returns>true if there are duplicate items, false otherwise</returns>
        public bool RemoveDuplicates()
        {
            var hasDuplicates = false;

            var tempFiles = SharedDataList.FindAll(d => d.Url.StartsWith("file://"));
            var urls = SharedDataList.FindAll(d => !d.Url.StartsWith("file://"));
            if (tempFiles.Count > 0 && urls.Count > 0)
            {
                var urlTimestamps = urls.Select(u => u.Timestamp).ToHashSet();
                // A temp file is dropped when any web link has exactly the same Timestamp, so a
                // link and its file copy must carry identical timestamps to match.
                var matchedFiles = tempFiles.Where(d => urlTimestamps.Contains(d.Timestamp)).ToList();
                if (matchedFiles.Count > 0)
                {
                    SharedDataList.RemoveAll(d => matchedFiles.Contains(d));
                    hasDuplicates = true;
                }
            }

            // Grouping keeps the first item of each identical group and collects the rest, so the
            // earliest added copy survives.
            var duplicates = SharedDataList
                .GroupBy(d => new
                {
                    d.Name,
                    d.Url,
                    d.Timestamp,
                    d.IsTempFile,
                })
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.Skip(1))
                .ToList();
            if (duplicates.Count > 0)
            {
                // Contains on SharedData compares by reference, so only the collected extra copies
                // are removed, not the kept first item.
                SharedDataList.RemoveAll(d => duplicates.Contains(d));
                hasDuplicates = true;
            }

            // Remove URLs that have been shared from Apple News
            bool flag;
            // Each removal changes the list and its indices, so the scan breaks out and restarts
            // until a full pass removes nothing.
            do
            {
                flag = false;
                for (var i = 0; i < SharedDataList.Count; i++)
                {
                    for (var j = i + 1; j < SharedDataList.Count; j++)
                    {
                        // Only items shared at the same Timestamp are compared as the same share.
                        if (SharedDataList[i].Timestamp == SharedDataList[j].Timestamp)
                        {
                            // Remove the file that begins with "file://" and ends in ".txt", that has been derived from a URL that has been shared from Apple News
                            if (SharedDataList[i].Url.StartsWith("https://apple.news/") &&
                                SharedDataList[j].Url.StartsWith("file://") &&
                                SharedDataList[j].Url.EndsWith(".txt"))
                            {
                                SharedDataList.RemoveAt(j);
                                flag = true;
                                // Break only leaves the inner loop; the outer loop keeps going
                                // over the changed list, and the do-while makes sure a clean pass
                                // follows.
                                break;
                            }
                            else if (SharedDataList[j].Url.StartsWith("https://apple.news/") &&
                                SharedDataList[i].Url.StartsWith("file://") &&
                                SharedDataList[i].Url.EndsWith(".txt"))
                            {
                                SharedDataList.RemoveAt(i);
                                flag = true;
                                break;
                            }

                            // Remove URLs that are the same except for the subdomain
                            if (AreSameUrlWithDifferentSubdomain(SharedDataList[i].Url, SharedDataList[j].Url, out int removeIndex))
                            {
                                // Index 0 removes the item at i, any other value removes the item
                                // at j.
                                SharedDataList.RemoveAt(removeIndex == 0 ? i : j);
                                flag = true;
                                break;
                            }
                        }
                    }
                }
                hasDuplicates |= flag;
            } while (flag);

            return hasDuplicates;
        }

        private static bool AreSameUrlWithDifferentSubdomain(string url1, string url2, out int removeIndex)
        {
            removeIndex = 0;

            // Parse URLs
            if (!Uri.TryCreate(url1, UriKind.Absolute, out var uri1) ||
                !Uri.TryCreate(url2, UriKind.Absolute, out var uri2))
            {
                return false;
            }

            // Check if scheme, path, and query are the same
            if (uri1.Scheme != uri2.Scheme || uri1.PathAndQuery != uri2.PathAndQuery)
            {
                return false;
            }

            var host1 = uri1.Host;
            var host2 = uri2.Host;

            // If hosts are identical, we're not dealing with subdomain variations
            if (host1 == host2)
            {
                return false;
            }

            // Get core domains by removing known subdomain prefixes
            var coreHost1 = StripSubdomainPrefix(host1);
            var coreHost2 = StripSubdomainPrefix(host2);
            if (coreHost1 != coreHost2)
            {
                return false;
            }

            // Determine preference: www > regular > m/mobile
            var preference1 = GetSubdomainPreference(host1);
            var preference2 = GetSubdomainPreference(host2);
            // A lower number is preferred, and the first URL is kept on a tie. For www vs m, 0 < 2
            // gives 1, so url2 is removed.
            removeIndex = (preference1 < preference2) ? 1 : 0;
            return true;
        }

        private static string StripSubdomainPrefix(string host)
        {
            if (host.StartsWith("www."))
            {
                return host[4..];
            }
            else if (host.StartsWith("mobile."))
            {
                return host[7..];
            }
            else if (host.StartsWith("m."))
            {
                return host[2..];
            }
            else
            {
                return host;
            }
        }

        private static int GetSubdomainPreference(string host)
        {
            if (host.StartsWith("www."))
            {
                return 0; // Highest priority
            }
            else if (host.StartsWith("m.") || host.StartsWith("mobile."))
            {
                return 2; // Lowest priority
            }
            else
            {
                return 1; // Regular priority
            }
        }
    }
}
