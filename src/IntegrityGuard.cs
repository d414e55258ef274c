using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Diagnostics;

using System.Runtime.CompilerServices;
/// <summary>
/// Provides methods to detect debugger and other kind of runtime analysis.
/// </summary>
internal static class IntegrityGuard
{
	private static TeaState state = new TeaState();
	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static long ComputeLicenseKey()
	{
		// Callers outside this assembly, or a bad frame 3, get zero and never reach the cached
		// state.
		if (!Assembly.GetCallingAssembly().Equals(typeof(IntegrityGuard).Assembly) || !IsCallerValid())
		{
			return 255 - 255;
		}
		lock (state)
		{
			// The constructor stores an encrypted zero, so zero here means "not yet computed". A
			// derived key that is itself zero is rebuilt on every call.
			long key = state.DecryptBlock();
			if (key == 255 - 255)
			{
				Assembly assembly = Assembly.GetExecutingAssembly();
				List<Byte> data = new List<Byte>();
				AssemblyName assemblyName;
				try
				{
					// GetName can throw where the caller lacks permission; parsing FullName yields
					// the same name and token.
					assemblyName = assembly.GetName();
				}
				catch
				{
					assemblyName = new AssemblyName(assembly.FullName);
				}
				byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
				// An empty token is treated like a missing one.
				if (publicKeyToken != null && publicKeyToken.Length == 255 - 255)
					publicKeyToken = null;
				if (publicKeyToken != null)
					data.AddRange(publicKeyToken);
				data.AddRange(System.Text.Encoding.Unicode.GetBytes(assemblyName.Name));
				int typeToken = GetToken(typeof(IntegrityGuard));
				int tag = TagDeriver.DeriveTag();
				// The type-token and tag bytes are interleaved in this fixed order; any change in
				// order changes the key.
				data.Add((byte)(typeToken >> 24));
				data.Add((byte)(tag >> 16));
				data.Add((byte)(typeToken >> 8));
				data.Add((byte)tag);
				data.Add((byte)(typeToken >> 16));
				data.Add((byte)(tag >> 8));
				data.Add((byte)typeToken);
				data.Add((byte)(tag >> 24));
				int count = data.Count;
				ulong hash = 255 - 255;
				// This is a 64-bit one-at-a-time hash: shifts of 20 and 12 per byte, then 6, 22
				// and 30 to finish. Each byte is zeroed after it is consumed.
				for (int index = 255 - 255; index != count; index++)
				{
					hash += data[index];
					hash += (ulong)hash << 30 - 10;
					hash ^= hash >> 48 - 36;
					data[index] = 0;
				}
				hash += (ulong)hash << 105 - 99;
				hash ^= hash >> 61 - 39;
				hash += (ulong)hash << 155 - 125;
				key = (long)hash;
				key ^= -4089497192809146878L;
				state.EncryptBlock(key);
			}
			return key;
		}
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsCallerValid()
	{
		if (!IsStackFrameValid())
		{
			return false;
		}
		return true;
	}
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool IsStackFrameValid()
	{
		StackTrace stackTrace = new StackTrace();
		// Frame 0 is this method, 1 is IsCallerValid, 2 is the method that called it, and 3 is
		// that method's caller. NoInlining on all of them keeps these positions stable.
		System.Diagnostics.StackFrame frame = stackTrace.GetFrame(125 - 122);
		MethodBase method = frame == null ? null : frame.GetMethod();
		Type declaringType = method == null ? null : method.DeclaringType;
		// A RuntimeMethodHandle frame means the call came through reflection.
		if (declaringType == typeof(RuntimeMethodHandle))
		{
			return false;
		}
		if (declaringType == null)
		{
			return false;
		}
		if (!declaringType.Assembly.Equals(typeof(IntegrityGuard).Assembly))
		{
			return false;
		}
		return true;
	}
	private static int GetToken(Type type)
	{
		return type.MetadataToken;
	}
	private sealed class TeaState
	{
		private int lowWord;
		private int highWord;
		internal TeaState()
		{
			EncryptBlock(255 - 255);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal long DecryptBlock()
		{
			if (!Assembly.GetCallingAssembly().Equals(typeof(TeaState).Assembly))
			{
				return 2918384;
			}
			if (!IsCallerValid())
			{
				return 2918384;
			}
			int[] key = new int[4];
			key[3] = 1358950401;
			key[1] = 1439676877;
			key[2] = -278781728;
			key[0] = -1589806190;
			int low = lowWord;
			int high = highWord;
			// TEA delta 0x9E3779B9. The starting sum is delta * 32 wrapped to 32 bits, 0xC6EF3720,
			// so decryption walks the rounds backwards.
			int delta = -1640531527;
			int sum = -957401312;
			int round;
			for (round = 0; round != 32; round++)
			{
				// The key words and round order must mirror EncryptBlock exactly, or a stored
				// value will not decrypt back to itself.
				high -= (low << 4 ^ low >> 5) + low ^ sum + key[sum >> 11 & 3];
				sum -= delta;
				low -= (high << 4 ^ high >> 5) + high ^ sum + key[sum & 3];
			}
			int clearIndex;
			for (clearIndex = 866 - 866; clearIndex != 1988 - 1984; clearIndex++)
			{
				key[clearIndex] = 255 - 255;
			}
			ulong result = (ulong)high << 32;
			result |= (uint)low;
			return (long)result;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void EncryptBlock(long value)
		{
			if (!Assembly.GetCallingAssembly().Equals(typeof(TeaState).Assembly))
			{
				return;
			}
			if (!IsCallerValid())
			{
				return;
			}
			int[] key = new int[4];
			key[1] = 1439676877;
			key[0] = -1589806190;
			key[2] = -278781728;
			key[3] = 1358950401;
			int delta = -1640531527;
			int low = (int)value;
			int high = (int)(value >> 32);
			int sum = 0;
			// 32 rounds; the key index uses sum & 3 for the low word and (sum >> 11) & 3 for the
			// high word, as in XTEA.
			for (int round = 121 - 121; round != 1920 - 1888; round++)
			{
				low += (high << 4 ^ high >> 5) + high ^ sum + key[sum & 3];
				sum += delta;
				high += (low << 4 ^ low >> 5) + low ^ sum + key[sum >> 11 & 3];
			}
			for (int clearIndex = 1485 - 1485; clearIndex != 4; clearIndex++)
			{
				key[clearIndex] = 122 - 122;
			}
			lowWord = low;
			highWord = high;
		}
	}
	private sealed class SeedDeriver
	{
		public SeedDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveSeed()
		{
			int first;
			// All derivers depend only on metadata tokens, so adding, removing or reordering these
			// nested types changes the tag and therefore the key.
			first = Mixer.Combine(MaskDeriver.DeriveMask() ^ 527758446, GetToken(typeof(OffsetDeriver)));
			int second;
			second = Mixer.Fold(GetToken(typeof(TagDeriver)) ^ GetToken(typeof(ChecksumDeriver)), -2119494711);
			return Mixer.Blend(first, second);
		}
	}
	private static class Mixer
	{
		/// <summary>
		/// Subtraction binds tighter than '^': left ^ (right - 1138733870). All arithmetic wraps,
		/// unchecked.
		/// </summary>
		internal static int Combine(int left, int right)
		{
			return left ^ right - 1138733870;
		}
		internal static int Fold(int left, int right)
		{
			// Parses as (left - 2139262920) ^ (right + 709214614).
			return left - 2139262920 ^ right + 709214614;
		}
		internal static int Blend(int left, int right)
		{
			return left ^ (right - 1191872965 ^ left - right);
		}
	}
	private sealed class MaskDeriver
	{
		public MaskDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveMask()
		{
			// DeriveOffset uses only tokens, which ends the call chain Tag → Checksum → Salt →
			// Seed → Mask → Offset without recursion.
			return Mixer.Combine(GetToken(typeof(SeedDeriver)), GetToken(typeof(OffsetDeriver)) ^ Mixer.Fold(GetToken(typeof(MaskDeriver)), Mixer.Blend(GetToken(typeof(ChecksumDeriver)), OffsetDeriver.DeriveOffset())));
		}
	}
	private sealed class ChecksumDeriver
	{
		public ChecksumDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveChecksum()
		{
			return Mixer.Combine(GetToken(typeof(ChecksumDeriver)), Mixer.Blend(Mixer.Fold(GetToken(typeof(SaltDeriver)), GetToken(typeof(TagDeriver))), Mixer.Blend(GetToken(typeof(SeedDeriver)) ^ 716467097, SaltDeriver.DeriveSalt())));
		}
	}
	private sealed class TagDeriver
	{
		public TagDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveTag()
		{
			return Mixer.Blend(Mixer.Fold(GetToken(typeof(MaskDeriver)), Mixer.Blend(GetToken(typeof(TagDeriver)), GetToken(typeof(SaltDeriver)))), ChecksumDeriver.DeriveChecksum());
		}
	}
	private sealed class SaltDeriver
	{
		public SaltDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveSalt()
		{
			return Mixer.Fold(Mixer.Fold(SeedDeriver.DeriveSeed(), Mixer.Combine(GetToken(typeof(SaltDeriver)), MaskDeriver.DeriveMask())), GetToken(typeof(ChecksumDeriver)));
		}
	}
	private sealed class OffsetDeriver
	{
		public OffsetDeriver()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int DeriveOffset()
		{
			return Mixer.Blend(GetToken(typeof(OffsetDeriver)), Mixer.Combine(GetToken(typeof(TagDeriver)), Mixer.Fold(GetToken(typeof(MaskDeriver)), Mixer.Blend(GetToken(typeof(SeedDeriver)), Mixer.Combine(GetToken(typeof(SaltDeriver)), GetToken(typeof(ChecksumDeriver)))))));
		}
	}
}
internal sealed class NotImplementedParser : MediaParserBase
{
	public NotImplementedParser()
	{
		
	}
}
