/*
 * Parses and edits an image address of the form root#$key=value;key=value$, where everything after
 * the first "#$" is a parameter list. The constructor splits the parameters into a dictionary
 * once. Overlay, WidthPercentage and TextHeightPercentage read from that dictionary, and each
 * setter updates it and then rewrites Address from the root plus all current parameters, so
 * Address and the dictionary stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Keza.Model
{
    public class ImageAddressInfo
    {
        public string RootImageAddress
        {
            get
            {
                // The root is everything before the first "#$": "pic.png#$width=40p$" gives
                // "pic.png", and an address without "#$" is returned whole.
                var stashIndex = Address.IndexOf("#$");
                if (stashIndex == -1)
                {
                    return Address;
                }

                return Address.Remove(stashIndex);
            }
        }

        Dictionary<string, string> Parameters { get; set; }
        /// <summary>
        /// Reads Address, so it must run after Address is set. For "pic.png#$width=40p;overlay=x$"
        /// the text after "#$" is "width=40p;overlay=x$"; the trailing "$" is dropped, and
        /// splitting on ';' and then '=' yields width→40p and overlay→x. Segments without exactly
        /// one '=' are skipped, and a repeated key makes Add throw.
        /// </summary>
        private Dictionary<string, string> ExtractParameters()
        {
            var parameters = new Dictionary<string, string>();
            var paramStartIndex = Address.IndexOf("#$");
            if (paramStartIndex == -1)
            {
                return parameters;
            }

            var paramString = Address.Substring(paramStartIndex + "#$".Length);
            if (paramString.EndsWith("$"))
            {
                paramString = paramString.Remove(paramString.Length - 1);
            }

            foreach (var keyValueString in paramString.Split(';'))
            {
                var pair = keyValueString.Split('=');
                if (pair.Length == 2)
                {
                    parameters.Add(pair[0], pair[1]);
                }
            }

            return parameters;
        }

        public string? Overlay
        {
            get
            {
                if (Parameters.ContainsKey("overlay"))
                {
                    return Parameters["overlay"];
                }
                return null;
            }
            set
            {
                // Null removes the parameter; any other value adds it or overwrites the existing
                // one.
                if (value == null)
                {
                    if (Parameters.ContainsKey("overlay"))
                    {
                        Parameters.Remove("overlay");
                    }
                }
                else if (Parameters.ContainsKey("overlay") == false)
                {
                    Parameters.Add("overlay", value ?? "");
                }
                else
                {
                    Parameters["overlay"] = value ?? "";
                }
                RebuildAddressFromParameters();
            }
        }

        public int? WidthPercentage
        {
            get
            {
                if (Parameters.ContainsKey("width"))
                {
                    var percentString = Parameters["width"];
                    // remove the p from "40p"
                    if (percentString.EndsWith("p")) percentString = percentString.Remove(percentString.Length - 1);
                    // The stored value carries a trailing "p", so "40p" reads as 40. A value that
                    // is still not an integer after stripping reads as null, as does a missing
                    // key.
                    if (int.TryParse(percentString, out var percent))
                    {
                        return percent;
                    }
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    if (Parameters.ContainsKey("width"))
                    {
                        Parameters.Remove("width");
                    }
                }
                else if (Parameters.ContainsKey("width") == false)
                {
                    // Stored with the "p" suffix so the getter can parse it back; 40 becomes
                    // "40p".
                    Parameters.Add("width", $"{value}p");
                }
                else
                {
                    Parameters["width"]= $"{value}p";
                }
                RebuildAddressFromParameters();
            }
        }

        public int? TextHeightPercentage
        {
            get
            {
                if (Parameters.ContainsKey("text-height"))
                {
                    var percentString = Parameters["text-height"];
                    // remove the p from "40p"
                    if (percentString.EndsWith("p")) percentString = percentString.Remove(percentString.Length - 1);
                    if (int.TryParse(percentString, out var percent))
                    {
                        return percent;
                    }
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    if (Parameters.ContainsKey("text-height"))
                    {
                        Parameters.Remove("text-height");
                    }
                }
                else if (Parameters.ContainsKey("text-height") == false)
                {
                    Parameters.Add("text-height", $"{value}p");
                }
                else
                {
                    Parameters["text-height"] = $"{value}p";
                }
                RebuildAddressFromParameters();
            }
        }


        /// <summary>
        /// Reads RootImageAddress from the current Address before replacing it, then appends the
        /// pairs joined by ';' in dictionary enumeration order and closes with "$". With no
        /// parameters left, the result is root#$$.
        /// </summary>
        void RebuildAddressFromParameters()
        {
            var address = new StringBuilder();
            address.Append(RootImageAddress + "#$");
            var isFirst = true;
            foreach (var pair in Parameters)
            {
                if (isFirst == false)
                {
                    address.Append(";");
                }
                address.Append($"{pair.Key}={pair.Value}");
                isFirst = false;
            }
            address.Append("$");

            Address = address.ToString();
        }

        public string Address { get; private set; }
        public ImageAddressInfo(string address)
        {
            // Address is assigned first because ExtractParameters parses it.
            Address = address;
            Parameters = ExtractParameters();
        }
    }
}
