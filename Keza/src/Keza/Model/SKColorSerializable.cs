/*
 * Holds a color as four serializable bytes: red, green, blue and alpha.
 */
using System;
using SkiaSharp;

namespace Keza.Model
{
	[Serializable]
	struct SKColorSerializable
	{
		public byte r;
		public byte g;
		public byte b;
		public byte a;
	}
}
