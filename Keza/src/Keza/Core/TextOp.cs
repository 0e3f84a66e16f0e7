using System;
using System.Collections.Generic;
using System.Text;

namespace Keza.Core
{
	/// <summary>
	/// A single text operation: delete some characters at an index, then insert text there.
	/// </summary>
	public class TextOp
	{
		public int index; // The index to do text operation (delete or insert)
		public int deleteLength; // The number of characters to delete; 0 for no deletion...
		public string insertText; // The text to insert; "" for no insertion...

		public TextOp(int index, int deleteLength, string insertText)
		{
			this.index = index;
			this.deleteLength = deleteLength;
			this.insertText = insertText;
		}

		/// <summary>
		/// Called after another TextOp has executed to correct the TextOp for the new text contents.
		/// </summary>
		/// <param name="textOp"></param>
		public void AdjustForTextOp(TextOp textOp)
		{
			// Only ops strictly after an earlier op shift. An op at the same index keeps its
			// index, so its text lands before the earlier insert.
			if (index > textOp.index)
			{
				index = Math.Max(index - textOp.deleteLength, textOp.index) + textOp.insertText.Length;
			}
		}

		/// <summary>
		/// StringBuilder works on a mutable string, but it still creates a brand new copy whenever
		/// a string method is used (e.g. ToString()). To minimize garbage created, we continue to
		/// work within our StringBuilder as long as possible.
		/// </summary>
		/// <returns></returns>
		public static string ExecuteTextOperations(string input, List<TextOp> textOps)
		{
			// Ops run in list order, and each one shifts the later ops in place, so the caller's
			// list is changed. Each op's index is taken in the original text.
			var sb = new StringBuilder(input);
			for (int i = 0; i < textOps.Count; i++)
			{
				var textOp = textOps[i];
				if (textOp.deleteLength > 0)
				{
					// The delete happens before the insert at the same index, which makes an op a
					// replacement.
					sb.Remove(textOp.index, textOp.deleteLength);
				}
				if (!String.IsNullOrEmpty(textOp.insertText))
				{
					sb.Insert(textOp.index, textOp.insertText);
				}

				// Now adjust the next TextOps with the change we just executed...
				//
				for (int j = i + 1; j < textOps.Count; j++)
				{
					textOps[j].AdjustForTextOp(textOp);
				}
			}
			return sb.ToString();
		}
	}
}
