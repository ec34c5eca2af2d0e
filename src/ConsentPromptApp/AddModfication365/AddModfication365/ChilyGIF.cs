// CChilyGIF: a GIF89a's blocks and animation.
using System;
using System.Threading;
using Native;
using Block = CChilyGIF.GIFBlockTypes;

internal unsafe partial class Module1
{
	/// <summary>
	/// Needs at least 13 bytes starting with GIF. Both block offsets go past the global color
	/// table, which is 3 &lt;&lt; (n + 1) bytes for the low bits n of byte 10, so packed byte 0xF7
	/// puts the first block at 13 + 768 = 781.
	/// </summary>
	internal static int ChilyGifLoad(CChilyGIF* b, byte[] gif)
	{
		if (gif.Length < 13 || gif[0] != 'G' || gif[1] != 'I' || gif[2] != 'F') return 0;
		byte* data = (byte*)NewArray((uint)gif.Length);
		gif.CopyTo(new Span<byte>(data, gif.Length));
		*(int*)((IntPtr)b + 236) = (int)data;
		*(int*)((IntPtr)b + 168) = gif.Length;
		*(int*)((IntPtr)b + 176) = *(int*)((IntPtr)b + 172) = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
		return 1;
	}

	internal static int ChilyGifPlay(CChilyGIF* b)
	{
		if (*(int*)((IntPtr)b + 236) == 0 || *(int*)((IntPtr)b + 220) != 0) return 0;
		uint threadId;
		// Flag 4 starts the thread suspended, so its handle is already in +220 before it runs.
		// That same field makes a second Play return 0.
		int thread = CreateThread(null, 0u, &ChilyGifThreadProc, b, 4u, &threadId);
		*(int*)((IntPtr)b + 220) = thread;
		ResumeThread(thread);
		return 1;
	}

	internal static Block GetNextBlockType(CChilyGIF* b)
	{
		int at = *(int*)((IntPtr)b + 172), size = *(int*)((IntPtr)b + 168);
		byte* data = (byte*)*(int*)((IntPtr)b + 236);
		return at >= size ? Block.BadStream : data[at] == 0x2C ? Block.Image : data[at] == 0x3B ? Block.Trailer
			: data[at] != 0x21 || at + 1 >= size ? Block.BadStream
			: data[at + 1] switch { 0xF9 => Block.GraphicControl, 0x01 => Block.PlainText, 0xFE => Block.Comment, 0xFF => Block.Application, _ => Block.BadStream };
	}

	/// <summary>
	/// The length covers the introducer and label (2), or the image descriptor, its color table and
	/// the code-size byte (11). It then adds each sub-block as its size byte plus data, and finally
	/// the zero terminator. For 21 F9 04, four bytes, then 00, this gives 2, then 7, then 8. A
	/// stream that ends before the terminator gives 0.
	/// </summary>
	internal static int GetNextBlockLength(CChilyGIF* b)
	{
		int at = *(int*)((IntPtr)b + 172), size = *(int*)((IntPtr)b + 168), length = 2;
		byte* data = (byte*)*(int*)((IntPtr)b + 236);
		switch (GetNextBlockType(b))
		{
		case Block.BadStream:
			return 0;
		case Block.Trailer:
			return 1;
		case Block.Image:
			if (at + 10 > size) return 0;
			length = 11 + ((data[at + 9] & 0x80) != 0 ? 3 << ((data[at + 9] & 7) + 1) : 0);
			break;
		}
		while (at + length < size && data[at + length] != 0)
		{
			length += data[at + length] + 1;
		}
		return at + length < size ? length + 1 : 0;
	}

	internal static void ChilyGifAnimate(CChilyGIF* b)
	{
		int frame = 0;
		while (*(int*)((IntPtr)b + 188) == 0)
		{
			while (GetNextBlockType(b) is Block.Comment or Block.Application && SkipNextBlock(b) != 0) { }
			int at = *(int*)((IntPtr)b + 172);
			byte* data = (byte*)*(int*)((IntPtr)b + 236);
			// Bytes 4 and 5 hold the delay in hundredths of a second, little-endian, so 0x0A 0x00
			// gives 100 ms.
			int delay = GetNextBlockType(b) == Block.GraphicControl && GetNextBlockLength(b) == 8 ? (data[at + 4] | data[at + 5] << 8) * 10 : 0;
			if (SkipNextGraphicBlock(b) == 0)
			{
				// A pass that drew no frame ends the method rather than rewinding forever.
				if (frame == 0) return;
				*(int*)((IntPtr)b + 172) = *(int*)((IntPtr)b + 176);
				frame = 0;
				continue;
			}
			BitBlt(*(int*)((IntPtr)b + 32), $"frame {frame++} at {at}");
			// Each frame stays at least 100 ms, and the stop flag is checked every 10 ms.
			for (int waited = 0; waited < Math.Max(delay, 100) && *(int*)((IntPtr)b + 188) == 0; waited += 10)
			{
				Thread.Sleep(10);
			}
		}
	}

	internal static void ChilyGifStop(CChilyGIF* b)
	{
		*(int*)((IntPtr)b + 188) = 1;
		while (*(int*)((IntPtr)b + 220) != 0)
		{
			Thread.Sleep(5);
		}
		*(int*)((IntPtr)b + 188) = 0;
	}
}
