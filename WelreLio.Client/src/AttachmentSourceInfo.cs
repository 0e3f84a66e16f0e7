/*
 * Immutable record of an attachment source's id, source kind and layout, built either from raw
 * values or from an IAttachmentSource.
 */
using System;
using WelreLio.Core.Model;

namespace WelreLio.Client
{
	public sealed class AttachmentSourceInfo
	{
		public Guid Id { get; }
		public Attachment.EntityType SourceType { get; }
		public LayoutType Layout { get; }

		private AttachmentSourceInfo()
		{
		}

		public AttachmentSourceInfo(Guid id, Attachment.EntityType sourceType, LayoutType layout)
		{
			Id = id;
			SourceType = sourceType;
			Layout = layout;
		}

		public AttachmentSourceInfo(IAttachmentSource? source, LayoutType layout)
		{
			if (source == null)
			{
				Id = Guid.Empty;
				// With no source, Guid.Empty and a cast -1 mark the absence.
				SourceType = (Attachment.EntityType)(-1);
			}
			else
			{
				Id = source.Id;
				SourceType = source.SourceType;
			}
			Layout = layout;
		}
	}
}
