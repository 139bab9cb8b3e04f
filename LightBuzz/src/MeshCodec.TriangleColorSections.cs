using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using App.Encoding;


public static partial class MeshCodec
{
	/// <summary>
	/// Reads one section starting at byte offset aj: a triangle count, a mode byte, three lane
	/// widths, the lane body, then possibly a varint tail. Values go into ak starting at slot al,
	/// and am is the full output length. Each index is checked against an, and ao receives how many
	/// values were written. Returns the byte offset just past the consumed data.
	/// </summary>
	static unsafe int DecodeSection(byte[] ai, int aj, int[] ak, int al, int am, int an, out int ao)
	{
		// The count and the four header bytes must both fit; the long cast keeps aj + 8 from
		// overflowing.
		if (aj < 0 || (long)aj + 8L > ai.Length)
			throw new InvalidDataException(EncodedStringTable.Di());

		int ap = ByteArrayToInt32_fast(ai, aj); aj += 4;
		byte aq = ai[aj];
		int ar = ai[aj + 1];
		int s = ai[aj + 2];
		int at = ai[aj + 3]; aj += 4;

		// The section's 3 * count slots must fit in the output after al, computed in long so a
		// huge count cannot wrap.
		if (ap < 0 || (long)al + 3L * ap > am)
			throw new InvalidDataException(EncodedStringTable.DX());
		if (aq != 0 && aq != 1)
			throw new InvalidDataException(EncodedStringTable.Dx());
		// Each lane width is 1 to 4 bytes; mode 1 interleaves the three streams with a single
		// width, so all three must match.
		if (ar < 1 || ar > 4 || s < 1 || s > 4 || at < 1 || at > 4 || (aq == 1 && (ar != s || s != at)))
			throw new InvalidDataException(EncodedStringTable.DY());

		// Body size in bytes, e.g. mode 0 with widths 1, 1, 2 and 100 triangles is 400 bytes, and
		// mode 1 with width 2 is 600 bytes.
		long au = aq == 0 ? ((long)(ar + s + at) * ap) : (3L * ar * ap);
		if (aj + au > (long)ai.Length)
			throw new InvalidDataException(EncodedStringTable.Dy());

		// Slots left in the whole output after this section's triangles; an empty section may not
		// leave three or more, since those would form another triangle.
		int av = am - al - 3 * ap;
		if (ap == 0 && av >= 3)
			throw new InvalidDataException(EncodedStringTable.DZ());

		bool aw = _modifRepereUnity;
		// The chunk length is clamped to 1..4096, so the three scratch arrays stay small and are
		// reused for every chunk.
		int bl = (ap < 4096) ? ((ap < 1) ? 1 : ap) : 4096;
		uint[] bb3 = new uint[bl];
		uint[] bb4 = new uint[bl];
		uint[] bb5 = new uint[bl];

		fixed (byte* bb = ai)
		fixed (int* bd = ak)
		{
			byte* bf = bb + aj;
			int bg = 0;
			for (int bj = 0; bj < ap; bj += bl)
			{
				int bk = (ap - bj < bl) ? (ap - bj) : bl;
				InterleaveByteLanes(bf, aq, ar, s, at, (long)ap, bj, bk, bb3, bb4, bb5);
				int bl2 = al + 3 * bj;
				for (int bm = 0; bm < bk; bm++, bl2 += 3)
				{
					// Worked example: triangles (10,11,12) then (11,12,13) carry deltas 10,1,2
					// then 1,1,2, since the first index follows the previous first index.
					int bn = bg + ZigZagDecode(bb3[bm]);
					int bo = bn + ZigZagDecode(bb4[bm]);
					int bp = bn + ZigZagDecode(bb5[bm]);
					CheckIndex(bn, an);
					CheckIndex(bo, an);
					CheckIndex(bp, an);
					// With the flag set, the triangle is stored reversed, undoing the reversal
					// EncodeVertices applied.
					if (aw)
					{
						bd[bl2 + 2] = bn;
						bd[bl2 + 1] = bo;
						bd[bl2] = bp;
					}
					else
					{
						bd[bl2] = bn;
						bd[bl2 + 1] = bo;
						bd[bl2 + 2] = bp;
					}
					// The predictor carries across chunk boundaries, so chunking does not change
					// the decoded values.
					bg = bn;
				}
			}

			byte* bh = bf + au;
			byte* bi = bb + ai.Length;
			ao = 3 * ap;
			// Only fewer than three remaining slots are read as tail varints, each a delta from
			// the previous index, starting from the last triangle's first index.
			if (av < 3)
			{
				for (int bq = 0; bq < av; bq++)
				{
					int br = bg + ZigZagDecode(ReadVarint(ref bh, bi));
					CheckIndex(br, an);
					bd[al + 3 * ap + bq] = br;
					bg = br;
				}
				ao += av;
			}
			// The caller compares this offset with the section length to require full consumption.
			return (int)(bh - bb);
		}
	}

	/// <summary>
	/// Decodes a list of sections into one array of aj values, passing ak as the index bound. A
	/// section's 32-bit triangle count determines its output offset.
	/// </summary>
	static int[] DecodeSections(List<byte[]> ai, int aj, int ak)
	{
		InflateJob state = new InflateJob();
		state.Sections = ai;
		state.TotalLength = aj;
		state.Seed = ak;
		if (aj < 0)
			throw new InvalidDataException(EncodedStringTable.cn());

		int am = ai.Count;
		state.SectionOffsets = new int[am];

		long an = 0L;
		// Offsets are prefix sums of 3 * count, e.g. counts 2 and 3 give offsets 0 and 6 and use
		// 15 of the slots.
		for (int ap = 0; ap < am; ap++)
		{
			byte[] aq = ai[ap];
			if (aq == null || aq.Length < 8)
				throw new InvalidDataException(EncodedStringTable.Di());

			int ar = ByteArrayToInt32_fast(aq, 0);
			if (ar < 0)
				throw new InvalidDataException(EncodedStringTable.Dz());

			state.SectionOffsets[ap] = (int)an;
			an += 3L * ar;
			if (an > aj)
				throw new InvalidDataException(EncodedStringTable.dA());
		}

		// At most two trailing slots may stay outside whole triangles; with the counts above, aj =
		// 16 passes and aj = 18 fails.
		if (aj - an >= 3L)
			throw new InvalidDataException(EncodedStringTable.da());

		state.Values = new int[aj];
		state.SectionCounts = new int[am];
		state.SectionErrors = new string[am];

		// The parallel path records per-section failures in SectionErrors, while the serial path
		// throws at the first section not consumed to its exact length.
		if (_v7SectionsParallel && am > 1)
			Parallel.For(0, am, state.Inflate);
		else
			for (int @as = 0; @as < am; @as++)
				if (DecodeSection(ai[@as], 0, state.Values, state.SectionOffsets[@as], aj, ak, out state.SectionCounts[@as]) != ai[@as].Length)
					throw new InvalidDataException(EncodedStringTable.dB());

		// Recorded errors are rethrown in section order, so the lowest failing section is
		// reported.
		for (int at = 0; at < am; at++)
			if (state.SectionErrors[at] != null)
				throw new InvalidDataException(state.SectionErrors[at]);

		// The written counts, including any tail, must add up to exactly aj.
		long au = 0L;
		for (int av = 0; av < am; av++)
			au += state.SectionCounts[av];
		if (au != aj)
			throw new InvalidDataException(EncodedStringTable.db());

		return state.Values;
	}

	/// <summary>
	/// Encodes the index arrays ai[aj..ak) into a header of mode plus three lane widths, the lane
	/// body and a varint tail. Null arrays count as empty, and the predictor restarts at 0 for each
	/// array, as in DecodeSectionsInto.
	/// </summary>
	static unsafe byte[] EncodeVertices(int[][] ai, int aj, int ak)
	{
		bool al = _modifRepereUnity;

		long am = 0L;
		long an = 0L;
		// The first pass counts whole triangles and the leftover indices that do not fill a
		// triangle.
		for (int ap = aj; ap < ak; ap++)
		{
			int aq = ai[ap] == null ? 0 : ai[ap].Length;
			am += aq / 3;
			an += aq % 3;
		}
		if (am > 178956970L)
			throw new InvalidDataException(EncodedStringTable.cU());

		int ar = (int)am;
		uint at2 = 0u;
		uint au = 0u;
		uint av = 0u;
		int @as = 0;

		// The second pass finds the largest encoded value per stream, so each lane width covers
		// every delta in that stream.
		for (int ay = aj; ay < ak; ay++)
		{
			int[] az = ai[ay];
			int ba = (az == null) ? 0 : (az.Length / 3);
			int bb = 0;

			for (int bd = 0; bd < ba; bd++)
			{
				int be = bd * 3;
				int bn, bf, bg;
				if (al)
				{
					bn = az[be + 2];
					bf = az[be + 1];
					bg = az[be];
				}
				else
				{
					bn = az[be];
					bf = az[be + 1];
					bg = az[be + 2];
				}
				uint bj = ZigZagEncode(bn - bb);
				uint bk = ZigZagEncode(bf - bn);
				uint bl = ZigZagEncode(bg - bn);
				if (bj > at2)
					at2 = bj;
				if (bk > au)
					au = bk;
				if (bl > av)
					av = bl;
				bb = bn;
				@as++;
			}
		}

		int bo = BytesNeeded(at2);
		int bp = BytesNeeded(au);
		int bq = BytesNeeded(av);
		// A cached mode of 255 falls back to mode 0; mode 1 then forces all three widths to the
		// widest one.
		byte br = (CachedPredictorMode == 255) ? (byte)0 : CachedPredictorMode;
		int bs = (bo > bp) ? ((bo > bq) ? bo : bq) : ((bp > bq) ? bp : bq);
		if (br == 1)
		{
			bq = (bp = (bo = bs));
		}

		// The buffer size is an upper bound, reserving five bytes per leftover index for its
		// varint; the result is trimmed afterwards.
		long bt = (br == 0) ? ((long)(bo + bp + bq) * ar) : (3L * bs * ar);
		long bv = 4L + bt + 5L * an;
		if (bv > int.MaxValue)
			throw new InvalidDataException(EncodedStringTable.cU());

		byte[] bw = new byte[bv];
		int len;

		fixed (byte* bx = bw)
		{
			*bx = br;
			bx[1] = (byte)bo;
			bx[2] = (byte)bp;
			bx[3] = (byte)bq;
			// In mode 0 the three planes follow one another, holding bo, bp and bq lanes of ar
			// bytes each; cd starts right after the body for the tail.
			byte* by = bx + 4;
			byte* bz = by;
			byte* ca = bz + (long)bo * ar;
			byte* cb = ca + (long)bp * ar;
			long cc = 3L * ar;
			byte* cd = by + bt;
			@as = 0;

			for (int cg = aj; cg < ak; cg++)
			{
				int[] ch = ai[cg];
				int ci = (ch == null) ? 0 : ch.Length;
				int cj = ci / 3;
				int ck = 0;

				for (int cl = 0; cl < cj; cl++)
				{
					int cm = cl * 3;
					int cx, cn, co;
					if (al)
					{
						cx = ch[cm + 2];
						cn = ch[cm + 1];
						co = ch[cm];
					}
					else
					{
						cx = ch[cm];
						cn = ch[cm + 1];
						co = ch[cm + 2];
					}
					uint cp = ZigZagEncode(cx - ck);
					uint cq = ZigZagEncode(cn - cx);
					uint cr = ZigZagEncode(co - cx);
					// Mode 0 stores byte cs of a delta at cs * ar + triangle, e.g. with ar = 100
					// the low byte of triangle 7 is at 7 and its high byte at 107.
					if (br == 0)
					{
						for (int cs = 0; cs < bo; cs++)
						{
							bz[(long)cs * ar + @as] = (byte)(cp >> 8 * cs);
						}
						for (int ct = 0; ct < bp; ct++)
						{
							ca[(long)ct * ar + @as] = (byte)(cq >> 8 * ct);
						}
						for (int cu = 0; cu < bq; cu++)
						{
							cb[(long)cu * ar + @as] = (byte)(cr >> 8 * cu);
						}
					}
					else
					{
						// Mode 1 uses rows of 3 * ar bytes per byte lane, with a triangle's three
						// deltas next to each other in each row.
						long cv = 3L * @as;
						for (int cw = 0; cw < bs; cw++)
						{
							by[cw * cc + cv] = (byte)(cp >> 8 * cw);
							by[cw * cc + (cv + 1L)] = (byte)(cq >> 8 * cw);
							by[cw * cc + (cv + 2L)] = (byte)(cr >> 8 * cw);
						}
					}
					ck = cx;
					@as++;
				}

				// Leftover indices continue the same predictor, each becoming a delta from the
				// previous index.
				for (int cy = cj * 3; cy < ci; cy++)
				{
					int cz = ch[cy];
					cd = WriteVarint(cd, ZigZagEncode(cz - ck));
					ck = cz;
				}
			}

			// The actual length is measured from the tail pointer, so the array shrinks when the
			// varints were shorter than reserved.
			len = (int)(cd - bx);
		}

		if (len != bw.Length)
			Array.Resize(ref bw, len);
		return bw;
	}

	/// <summary>
	/// Decodes meshes an..ao-1 from one buffer. aj holds index counts, ak holds the per-mesh bounds
	/// for CheckIndex, al holds optional keep flags, and am receives the arrays.
	/// </summary>
	static unsafe void DecodeSectionsInto(byte[] ai, int[] aj, int[] ak, bool[] al, int[][] am, int an, int ao)
	{
		if (ai.Length < 4)
			throw new InvalidDataException(EncodedStringTable.dC());

		long ap = 0L;
		// The total triangle count, summed from the per-mesh counts, sizes the body because the
		// buffer itself stores no count.
		for (int @as = an; @as < ao; @as++)
		{
			if (aj[@as] < 0)
				throw new InvalidDataException(EncodedStringTable.cn());
			ap += aj[@as] / 3;
		}

		byte aq = ai[0];
		int ar = ai[1];
		int at = ai[2];
		int au = ai[3];
		if (aq != 0 && aq != 1)
			throw new InvalidDataException(EncodedStringTable.dc());
		if (ar < 1 || ar > 4 || at < 1 || at > 4 || au < 1 || au > 4 || (aq == 1 && (ar != at || at != au)))
			throw new InvalidDataException(EncodedStringTable.DY());

		// The tail reader bf starts right after the body, so the header widths and the counts
		// fully determine where varints begin.
		long av = aq == 0 ? ((ar + at + au) * ap) : (3L * ar * ap);
		if (4L + av > ai.Length)
			throw new InvalidDataException(EncodedStringTable.dD());

		int av2 = (int)ap;
		bool aw = _modifRepereUnity;
		int ax = (av2 < 4096) ? ((av2 < 1) ? 1 : av2) : 4096;
		uint[] bb3 = new uint[ax];
		uint[] bb4 = new uint[ax];
		uint[] bb5 = new uint[ax];

		fixed (byte* bc = ai)
		{
			byte* be = bc + 4;
			byte* bf = be + (long)av;
			byte* bg = bc + ai.Length;
			int bh = 0;
			int bi = 0;
			int bj = 0;
			for (int bk = an; bk < ao; bk++)
			{
				int bl = aj[bk];
				int bm = ak[bk];
				int bn = bl / 3;
				int[] bo = new int[bl];
				int bp = 0;
				for (int bq = 0; bq < bn; bq++)
				{
					// Lanes are refilled whenever the global triangle index leaves the current
					// window; the initial zeros force a fill on the first triangle.
					if (bh >= bi + bj)
					{
						bi = bh;
						bj = ((av2 - bh < ax) ? (av2 - bh) : ax);
						InterleaveByteLanes(be, aq, ar, at, au, (long)av2, bi, bj, bb3, bb4, bb5);
					}
					int br = bh - bi;
					int bs = bp + ZigZagDecode(bb3[br]);
					int bt = bs + ZigZagDecode(bb4[br]);
					int bu = bs + ZigZagDecode(bb5[br]);
					CheckIndex(bs, bm);
					CheckIndex(bt, bm);
					CheckIndex(bu, bm);
					int bv = bq * 3;
					if (aw)
					{
						bo[bv + 2] = bs;
						bo[bv + 1] = bt;
						bo[bv] = bu;
					}
					else
					{
						bo[bv] = bs;
						bo[bv + 1] = bt;
						bo[bv + 2] = bu;
					}
					bp = bs;
					bh++;
				}
				// Each mesh's leftover indices are read from the shared tail in mesh order, the
				// same order EncodeVertices wrote them.
				for (int bw = bn * 3; bw < bl; bw++)
				{
					int bx = bp + ZigZagDecode(ReadVarint(ref bf, bg));
					CheckIndex(bx, bm);
					bo[bw] = bx;
					bp = bx;
				}
				// Unkept meshes are still decoded so the lane and tail positions advance, but they
				// are stored as empty arrays.
				am[bk] = ((al != null && !al[bk]) ? new int[0] : bo);
			}

			// The whole buffer must be consumed exactly; trailing or missing tail bytes are
			// rejected.
			if (bf != bg)
				throw new InvalidDataException(EncodedStringTable.cu());
		}
	}

	/// <summary>
	/// Selects the layout reader: DecodeSectionsInto when ai is true, DecodeTriangleRanges
	/// otherwise, with identical arguments.
	/// </summary>
	static void DispatchDecode(bool ai, byte[] aj, int[] ak, int[] al, bool[] am, int[][] an, int ao, int ap)
	{
		if (ai)
			DecodeSectionsInto(aj, ak, al, am, an, ao, ap);
		else
			DecodeTriangleRanges(aj, ak, al, am, an, ao, ap);
	}

	/// <summary>
	/// Encodes colours as mode 1 (one RGBA colour), mode 2 (shared alpha byte plus three planes) or
	/// mode 3 (four planes). ai must hold at least one colour, since ai[0] is read first.
	/// </summary>
	static unsafe byte[] EncodeColors(Color[] ai, int aj)
	{
		Color ak = ai[0];
		bool al = true;
		bool am = true;
		// al tracks whether all colours equal the first one and am whether all alphas do; the scan
		// stops once both are false.
		for (int ar = 1; ar < ai.Length; ar++)
		{
			if (al)
			{
				if (ai[ar].r != ak.r || ai[ar].g != ak.g || ai[ar].b != ak.b || ai[ar].a != ak.a)
				{
					al = false;
					if (!am)
						break;
				}
			}
			if (ak.a != ai[ar].a)
			{
				am = false;
				if (!al)
					break;
			}
		}

		// The single-colour form is used only when the count equals aj, so the decoder can expand
		// it to the expected length.
		if (al && ai.Length == aj)
		{
			return new byte[5]
			{
				(byte)1,
				(byte)(ak.r * 255f + 0.5f),
				(byte)(ak.g * 255f + 0.5f),
				(byte)(ak.b * 255f + 0.5f),
				(byte)(ak.a * 255f + 0.5f)
			};
		}

		int an = ai.Length;
		int ao = am ? 2 : 1;
		int ap = am ? 3 : 4;
		byte[] aq = new byte[ao + ap * an];
		aq[0] = ((!am) ? ((byte)3) : ((byte)2));
		if (am)
		{
			aq[1] = (byte)(ak.a * 255f + 0.5f);
		}

		fixed (byte* @as = aq)
		{
			byte* au = @as + ao;
			byte* av = au + an;
			byte* aw = av + an;
			byte* ax = aw + an;
			byte ay = 0;
			byte az = 0;
			byte ba = 0;
			byte bb = 0;
			for (int bc = 0; bc < an; bc++)
			{
				byte bd = (byte)(ai[bc].r * 255f + 0.5f);
				byte be = (byte)(ai[bc].g * 255f + 0.5f);
				byte bn = (byte)(ai[bc].b * 255f + 0.5f);
				// Stores green, red minus green and blue minus green, each as a byte delta from
				// the previous colour. For example, (100,120,90) gives 120, 236, 226, and then
				// (110,125,95) gives 5, 5, 0.
				byte bf = (byte)(bd - be);
				byte bg = (byte)(bn - be);
				au[bc] = (byte)(be - ay);
				av[bc] = (byte)(bf - az);
				aw[bc] = (byte)(bg - ba);
				ay = be;
				az = bf;
				ba = bg;
				if (!am)
				{
					byte bh = (byte)(ai[bc].a * 255f + 0.5f);
					ax[bc] = (byte)(bh - bb);
					bb = bh;
				}
			}
		}

		return aq;
	}

	/// <summary>
	/// Reverses EncodeColors: an empty input gives no colours, and mode 1 goes to UnpackColors with
	/// aj.
	/// </summary>
	static unsafe Color[] DecodeColors(byte[] ai, int aj)
	{
		if (ai.Length == 0)
			return new Color[0];
		byte ak = ai[0];
		if (ak == 1)
			return UnpackColors(ai, aj);
		if (ak != 2 && ak != 3)
			throw new InvalidDataException(EncodedStringTable.cQ());
		int al = ((ak == 2) ? 2 : 1);
		int am = ((ak == 2) ? 3 : 4);
		// The payload must split into whole colours, e.g. mode 2 with 10 colours is 2 + 30 = 32
		// bytes.
		if (ai.Length < al || (ai.Length - al) % am != 0)
			throw new InvalidDataException(EncodedStringTable.dd());
		int an = (ai.Length - al) / am;
		// 0.003921569 is 1/255, undoing the 255 scaling; mode 2 applies the shared alpha byte to
		// every colour.
		float ao = ak switch
		{
			2 => ((float)(int)ai[1] * 0.003921569f),
			_ => 0f,
		};
		Color[] ap = new Color[an];
		fixed (byte* aq = ai)
		{
			byte* @as = aq + al;
			byte* at = @as + an;
			byte* au = at + an;
			byte* av = au + an;
			byte aw = 0;
			byte ax = 0;
			byte ay = 0;
			byte az = 0;
			for (int ba = 0; ba < an; ba++)
			{
				// The running byte sums rebuild green and the two differences; wrapping byte
				// arithmetic then restores red and blue.
				aw += @as[ba];
				ax += at[ba];
				ay += au[ba];
				ap[ba].r = (float)(int)(byte)(ax + aw) * 0.003921569f;
				ap[ba].g = (float)(int)aw * 0.003921569f;
				ap[ba].b = (float)(int)(byte)(ay + aw) * 0.003921569f;
				if (ak == 3)
				{
					az += av[ba];
					ap[ba].a = (float)(int)az * 0.003921569f;
				}
				else
				{
					ap[ba].a = ao;
				}
			}
		}
		return ap;
	}

	/// <summary>
	/// Maps codes 1 to 4 to block sizes; any other code yields 0.
	/// </summary>
	static int CleToBlockSize(byte ai)
	{
		switch (ai)
		{
			case 1: return 64;
			case 2: return 64;
			case 3: return 256;
			case 4: return 512;
			default: return 0;
		}
	}

	/// <summary>
	/// A missing file yields empty arrays, null infos, nb_octets_forme_lue reset to 0, and
	/// cle_enum.None; otherwise the whole file is read and decoded from bytes.
	/// </summary>
	public static cle_enum ReadMultiple(string pathosh_in, out UnityEngine.Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out UnityEngine.Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, out osh8_infos infos, cle_enum CLE = cle_enum.Libre)
	{
		if (!File.Exists(pathosh_in))
		{
			VERTICES_OUT = new Vector3[0][];
			FACES_OUT = new int[0][];
			COULEURS_OUT = new Color[0][];
			DICO_OUT = new Dictionary<string, Vector3>[0];
			nomMaillage = new string[0];
			infos = null;
			nb_octets_forme_lue = 0;
			return cle_enum.None;
		}
		byte[] bys = File.ReadAllBytes(pathosh_in);

		return ReadMultiple(bys, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out nomMaillage, out infos, CLE);
	}
	// LECTURE -------------------------------------------------
	public static cle_enum ReadMultiple(byte[] BYTES_IN, out UnityEngine.Vector3[][] VERTICES_OUT, out int[][] FACES_OUT, out UnityEngine.Color[][] COULEURS_OUT, out Dictionary<string, Vector3>[] DICO_OUT, out string[] nomMaillage, out osh8_infos infos, cle_enum CLE = cle_enum.Libre)
	{
		// Converts CLE with GetKeyCode and discards the extra outputs; infos is copied from the
		// static infos_osh8 after the call.
		cle_enum un_truc = ReadMultipleWithValueKey(BYTES_IN, out VERTICES_OUT, out FACES_OUT, out COULEURS_OUT, out DICO_OUT, out _, out _, out _, out _, false, out nomMaillage, out _, out _, GetKeyCode(CLE));
		infos = infos_osh8;
		return un_truc;
	}
	/// <summary>
	/// Puts ai in the top byte and ORs aj unmasked, e.g. (2, 5) gives 0x02000005; aj values of 2^24
	/// or above overlap the flag byte.
	/// </summary>
	static uint PackKeyVersion(byte ai, int aj) // Cle drapeau
	{
		return (uint)(ai << 24) | (uint)aj;
	}
	/// <summary>
	/// A null revocation list means no version is revoked.
	/// </summary>
	static bool IsRevokedVersion(int ai) // version révoquée ?
	{
		int[] aj = _v8KekVersionsRevoquees;
		if (aj == null)
			return false;
		for (int ak = 0; ak < aj.Length; ak++)
			if (aj[ak] == ai)
				return true;
		return false;
	}
	static byte[] DeriveKek(int ai) // clé d'une version, null si inconnue ou révoquée ; dérivée par HKDF du secret de la version
	{
		if (ai < 1 || ai >= KekTable.Length)
			return null;
		byte[] ss = KekTable[ai];
		if (ss == null)
			return null;
		if (IsRevokedVersion(ai))
			return null;
		return OshCrypto.Hkdf(ss, null, EncodedStringTable.dE() + ai.ToString(System.Globalization.CultureInfo.InvariantCulture), 32);
	}
	/// <summary>
	/// Example: with entries 1 to 5 present, 4 revoked and a cap of 2, the scan picks 5 then 3 and
	/// returns [3, 5].
	/// </summary>
	static int[] GetEmittedVersions() // jusqu'à _v8KekNbVersionsEmises versions, celles de plus forts numéros connues, non révoquées, par numéro croissant
	{
		List<int> lst = new List<int>();
		for (int ai = KekTable.Length - 1; ai >= 1 && lst.Count < _v8KekNbVersionsEmises; ai--)
		{
			if (KekTable[ai] == null)
				continue;
			if (IsRevokedVersion(ai))
				continue;
			lst.Add(ai);
		}
		if (lst.Count == 0)
			throw new InvalidDataException(EncodedStringTable.de());
		lst.Reverse();
		return lst.ToArray();
	}

	// Primitives données physiques (little-endian)
	static void WriteInt32(int ai, byte[] aj, int ak)
	{
		aj[ak] = (byte)ai;
		aj[ak + 1] = (byte)(ai >> 8);
		aj[ak + 2] = (byte)(ai >> 16);
		aj[ak + 3] = (byte)(ai >> 24);
	}
	static void WriteUInt32(uint ai, byte[] aj, int ak)
	{
		aj[ak] = (byte)ai;
		aj[ak + 1] = (byte)(ai >> 8);
		aj[ak + 2] = (byte)(ai >> 16);
		aj[ak + 3] = (byte)(ai >> 24);
	}
	static void WriteInt16(int ai, byte[] aj, int ak)
	{
		aj[ak] = (byte)ai;
		aj[ak + 1] = (byte)(ai >> 8);
	}
	static void WriteUInt64(ulong ai, byte[] aj, int ak)
	{
		for (int i = 0; i < 8; i++)
			aj[ak + i] = (byte)(ai >> 8 * i);
	}
	/// <summary>
	/// The top byte is shifted into the sign bit, so bytes FF FF FF FF read as -1.
	/// </summary>
	static int ReadInt32(byte[] ai, int aj)
	{
		return ai[aj] | (ai[aj + 1] << 8) | (ai[aj + 2] << 16) | (ai[aj + 3] << 24);
	}
	static uint ReadUInt32(byte[] ai, int aj)
	{
		return ai[aj] | ((uint)ai[aj + 1] << 8) | ((uint)ai[aj + 2] << 16) | ((uint)ai[aj + 3] << 24);
	}
	/// <summary>
	/// No sign extension is done, so the result ranges from 0 to 65535.
	/// </summary>
	static int ReadInt16(byte[] ai, int aj)
	{
		return ai[aj] | (ai[aj + 1] << 8);
	}
	/// <summary>
	/// The value is built from the highest byte down, so the byte at aj ends up least significant.
	/// </summary>
	static ulong ReadUInt64(byte[] ai, int aj)
	{
		ulong result = 0uL;
		for (int num = 7; num >= 0; num--)
		{
			result = (result << 8) | ai[aj + num];
		}
		return result;
	}

	// nonce 96 bits : nonceDonnées(64 bits = 8 octets) || compteur u32
	static byte[] BuildNonce(byte[] ai, int aj) // donnent un 12 octets de nonce nonceDonnées(64 bits = 8 octets) || compteur u32
	{
		// The first 8 bytes of ai must exist; e.g. counter 1 puts bytes 01 00 00 00 at positions 8
		// to 11.
		byte[] array = new byte[12];
		Buffer.BlockCopy(ai, 0, array, 0, 8);
		WriteInt32(aj, array, 8);
		return array;
	}
	/// <summary>
	/// The layout is 32 + 10 + 4 + 1 = 47 bytes, so ai needs at least 32 bytes and aj needs 10
	/// bytes starting at ak.
	/// </summary>
	static byte[] BuildKeyContext(byte[] ai, byte[] aj, int ak, int al, bool am) // IV cible 47 octets = SHA-256 de l'en-tête  || BOX de la section (10 octets) || longueur inscrite (LE, 4 octets)|| sel (1 octet)
	{
		byte[] array = new byte[47];
		Buffer.BlockCopy(ai, 0, array, 0, 32);
		Buffer.BlockCopy(aj, ak, array, 32, 10);
		WriteInt32(al, array, 42);
		array[array.Length - 1] = (byte)(am ? 1 : 0);
		return array;
	}

	// octets du magic
	const byte mg_b1 = 0xF8; // 248
	const byte mgb2 = 0xFF;  // 255
	const byte mgb3 = 0xFF;  // 255
	const byte mgb4 = 0xFF;  // 255
	const byte mg_b5 = 0x4F;  //  79
	const byte mgb6 = 0x53;  //  83
	const byte mgb7 = 0x48;  //  72
	const byte mgb8 = 0x38;  //  56
	
	/// <summary>
	/// No bounds check is done, so callers must ensure aj + 8 does not exceed the length; each XOR
	/// with 0 leaves offsets 0 to 7 unchanged.
	/// </summary>
	static bool IsOsh8MagicAt(byte[] ai, int aj)
	{
		return ai[aj + (0 ^ 00)] == mg_b1 && ai[aj + (0 ^ 1)] == mgb2 && ai[aj + (0 ^ 2)] == mgb3 && ai[aj + (0 ^ 3)] == mgb4 && ai[aj + (0 ^ 4)] == mg_b5 && ai[aj + (0 ^ 5)] == mgb6 && ai[aj + (0 ^ 6)] == mgb7 && ai[aj + (0 ^ 7)] == mgb8;
	}
	/// <summary>
	/// First tries the expected position 13 + aj. If ak is below 3, it then scans from offset 12
	/// for the first match.
	/// </summary>
	static bool FindOsh8Header(byte[] ai, int aj, int ak, out int al)  //localise le magic 8 octets et renvoie la position des 4 derniers octets
	{
		al = 0;
		// 21 bytes is the minimum holding the magic at the expected position when aj is 0.
		if (ai == null || ai.Length < 21)
		{
			return false;
		}
		long num = 13L + aj;
		if (aj >= 0 && num >= 0 && num + 8 <= ai.Length && IsOsh8MagicAt(ai, (int)num))
		{
			al = (int)num + 4;
			return true;
		}
		if (ak >= 3)
		{
			return false;
		}
		// The scan covers only the first megabyte of offsets, bounding the cost on large inputs.
		int num2 = ai.Length - 8;
		if (num2 > 1048576)
		{
			num2 = 1048576;
		}
		for (int i = 12; i <= num2; i++)
		{
			if (IsOsh8MagicAt(ai, i))
			{
				al = i + 4;
				return true;
			}
		}
		return false;
	}

	// APERÇU EMBARQUÉ : compression (1 octet) puis En-tête u16 LE 1-1024, u16 LE 1-1024, pixels RGB 24 bits
	static byte[] EncodePreview(Apercu ai, byte aj) // aj : indice de compression 0, 1 ou 3
	{
		// Output is the compression byte, 16-bit width and height, then 3 * width * height pixel
		// bytes; mode 0 copies the RGB data unchanged.
		if (ai == null || ai.Rgb == null)
			throw new InvalidDataException(EncodedStringTable.dF());
		if (ai.largeur < 1 || ai.largeur > 1024 || ai.hauteur < 1 || ai.hauteur > 1024)
			throw new InvalidDataException(EncodedStringTable.df() + 1024.ToString() + EncodedStringTable.dG() + ai.largeur.ToString() + EncodedStringTable.dg() + ai.hauteur.ToString() + EncodedStringTable.cW());
		long num = 3L * ai.largeur * ai.hauteur;
		if ((long)ai.Rgb.Length != num)
			throw new InvalidDataException(EncodedStringTable.dH() + ai.Rgb.Length.ToString() + EncodedStringTable.dh() + ai.largeur.ToString() + EncodedStringTable.dg() + ai.hauteur.ToString() + EncodedStringTable.dI() + num.ToString() + EncodedStringTable.di());
		if (aj != 0 && aj != 1 && aj != 3)
			throw new InvalidDataException(EncodedStringTable.dJ() + aj.ToString() + EncodedStringTable.dj());
		int num2 = (int)num;
		byte[] array = new byte[5 + num2];
		array[0] = aj;
		WriteInt16(ai.largeur, array, 1);
		WriteInt16(ai.hauteur, array, 3);
		if (aj == 0)
		{
			Buffer.BlockCopy(ai.Rgb, 0, array, 5, num2);
			return array;
		}
		int num3 = ai.largeur;
		int num4 = ai.hauteur;
		int num5 = num3 * num4;
		byte[] rgb = ai.Rgb;
		// Mode 3 keeps pixels interleaved and restarts the predictors each row. For example,
		// pixels (50,40,30) then (52,41,30) store 40, 10, 246 then 1, 1, 255.
		if (aj == 3)
		{
			// delta-chroma : écarts le long de chaque ligne de la luma (vert) et des chrominances (rouge-vert, bleu-vert)
			for (int n = 0; n < num4; n++)
			{
				int rowStart = n * num3 * 3;
				byte pl = 0, pr = 0, pg = 0;
				for (int m = 0; m < num3; m++)
				{
					int p = rowStart + m * 3;
					byte r = rgb[p], g = rgb[p + 1], b = rgb[p + 2];
					byte y = g;
					byte rg = (byte)(r - g);
					byte bg = (byte)(b - g);
					int o = 5 + p;
					array[o] = (byte)(y - pl); array[o + 1] = (byte)(rg - pr); array[o + 2] = (byte)(bg - pg);
					pl = y; pr = rg; pg = bg;
				}
			}
			return array;
		}
		// Mode 1 writes one plane per channel, with each row's first byte raw and later bytes as
		// differences from the left neighbour.
		for (int z = 0; z < 3; z++)
		{
			int n2 = 5 + z * num5;
			for (int num6 = 0; num6 < num4; num6++)
			{
				int num7 = num6 * num3 * 3 + z;
				int num8 = n2 + num6 * num3;
				byte b2 = rgb[num7];
				array[num8] = b2;
				for (int num9 = 1; num9 < num3; num9++)
				{
					byte b3 = rgb[num7 + num9 * 3];
					array[num8 + num9] = (byte)(b3 - b2);
					b2 = b3;
				}
			}
		}
		return array;
	}
	/// <summary>
	/// Rejects mode 2 with its own message, and requires the length to match the header exactly
	/// before decoding.
	/// </summary>
	static void DecodePreview(byte[] ai, out byte[] aj, out int ak, out int al) // ai data bloc total | aj rgb | ak et al : largeur et hauteur
	{
		aj = null;
		ak = 0;
		al = 0;
		if (ai == null || ai.Length < 5)
		{
			throw new InvalidDataException(EncodedStringTable.dK() + ((ai == null) ? 0 : ai.Length).ToString() + EncodedStringTable.dk() + 5.ToString() + EncodedStringTable.dL());
		}
		byte b = ai[0];
		int num = ReadInt16(ai, 1);
		int num2 = ReadInt16(ai, 3);
		if (b == 2)
		{
			throw new InvalidDataException(EncodedStringTable.dl());
		}
		if (b != 0 && b != 1 && b != 3)
		{
			throw new InvalidDataException(EncodedStringTable.dM() + b.ToString() + EncodedStringTable.cW());
		}
		if (num < 1 || num > 1024 || num2 < 1 || num2 > 1024)
		{
			throw new InvalidDataException(EncodedStringTable.dm() + num.ToString() + EncodedStringTable.dg() + num2.ToString() + EncodedStringTable.dN() + 1024.ToString() + EncodedStringTable.dn());
		}
		// At most 5 + 3 * 1024 * 1024, so the int arithmetic cannot overflow once the size checks
		// pass.
		long num3 = 5 + 3 * num * num2;
		if ((long)ai.Length != num3)
		{
			throw new InvalidDataException(EncodedStringTable.dO() + ai.Length.ToString() + EncodedStringTable.@do() + num.ToString() + EncodedStringTable.dg() + num2.ToString() + EncodedStringTable.dI() + num3.ToString() + EncodedStringTable.dP());
		}
		int num4 = 3 * num * num2;
		int num5 = num * num2; // aussi la longu d'un canal
		byte[] array = new byte[num4];
		if (b == 0)
		{
			Buffer.BlockCopy(ai, 5, array, 0, num4);
		}
		else if (b == 3)
		{
			// delta-chroma : écarts le long de chaque ligne de la luma (vert) et des chrominances (rouge-vert, bleu-vert)
			for (int i = 0; i < num2; i++)
			{
				int rowStart = i * num * 3;
				byte pl = 0, pr = 0, pg = 0;
				for (int j = 0; j < num; j++)
				{
					int p = rowStart + j * 3;
					int s = 5 + p;
					pl += ai[s]; pr += ai[s + 1]; pg += ai[s + 2];
					array[p + 1] = pl;                 // vert  = luma
					array[p]     = (byte)(pr + pl);    // rouge = luma + d(r-g)
					array[p + 2] = (byte)(pg + pl);    // bleu  = luma + d(b-g)
				}
			}
		}
		else
		{
			// Each row's sum starts at 0, so adding the raw first byte restores it and later
			// differences accumulate onto it.
			for (int k = 0; k < 3; k++)
			{
				int num6 = 5 + k * num5;
				for (int l = 0; l < num2; l++)
				{
					int num7 = num6 + l * num;
					int num8 = l * num * 3 + k;
					byte b2 = 0;
					for (int m = 0; m < num; m++)
					{
						b2 += ai[num7 + m];
						array[num8 + m * 3] = b2;
					}
				}
			}
		}
		aj = array;
		ak = num;
		al = num2;
	}
	/// <summary>
	/// A null table or a null entry counts as an empty stream.
	/// </summary>
	static int GetSectionLength(byte[][] ai, int aj)
	{
		if (ai != null && ai[aj] != null)
		{
			return ai[aj].Length;
		}
		return 0;
	}
	/// <summary>
	/// Lays out a 12-byte header, 24 bytes of per-section tables, then all position streams, all
	/// normal streams and all colour streams. ak sets the two flag bytes, and al supplies one
	/// optional byte per section.
	/// </summary>
	static byte[] SerializeMesh(DecodeTables ai, int aj, bool ak, byte[] al)
	{
		long num = 12L + 24L * aj;
		for (int i = 0; i < aj; i++)
		{
			num += GetSectionLength(ai.PositionStreams, i);
			num += GetSectionLength(ai.NormalStreams, i);
			num += GetSectionLength(ai.ColorStreams, i);
		}
		if (num > 2147483647L)
		{
			throw new InvalidDataException(EncodedStringTable.dp());
		}
		byte[] array = new byte[num];
		array[0] = (ak ? (byte)2 : (byte)0);
		array[1] = ai.Channels;
		array[2] = (byte)ai.Precision;
		array[3] = (ak ? (byte)12 : (byte)0);
		WriteInt32(aj, array, 4);
		WriteInt32(ai.Tag, array, 8);
		// Table offsets for aj = 2: ids at 12, vertex offsets at 16, face offsets at 24, flags at
		// 32, stream lengths at 34, 42 and 50, al bytes at 58, and streams from 60.
		int num2 = 12;
		int num3 = num2 + aj * 2;
		int num4 = num3 + aj * 4;
		int num5 = num4 + aj * 4;
		int num6 = num5 + aj;
		int num7 = num6 + aj * 4;
		int num8 = num7 + aj * 4;
		int num9 = num8 + aj * 4;
		int num10 = num9 + aj;
		for (int j = 0; j < aj; j++)
		{
			WriteInt16((int)(ushort)ai.SectionIds[j], array, num2 + 2 * j);
			WriteInt32(ai.VertexOffsets[j], array, num3 + 4 * j);
			WriteInt32(ai.FaceOffsets[j], array, num4 + 4 * j);
			array[num5 + j] = (byte)ai.SectionFlags[j];
			WriteInt32(GetSectionLength(ai.PositionStreams, j), array, num6 + 4 * j);
			WriteInt32(GetSectionLength(ai.NormalStreams, j), array, num7 + 4 * j);
			WriteInt32(GetSectionLength(ai.ColorStreams, j), array, num8 + 4 * j);
			array[num9 + j] = ((al == null) ? ((byte)0) : al[j]);
		}
		// Streams are grouped by kind rather than by section, in the order the length tables list
		// them.
		for (int k = 0; k < aj; k++)
		{
			byte[] array2 = ((ai.PositionStreams == null) ? null : ai.PositionStreams[k]);
			if (array2 != null && array2.Length != 0)
			{
				Buffer.BlockCopy(array2, 0, array, num10, array2.Length);
				num10 += array2.Length;
			}
		}
		for (int l = 0; l < aj; l++)
		{
			byte[] array3 = ((ai.NormalStreams == null) ? null : ai.NormalStreams[l]);
			if (array3 != null && array3.Length != 0)
			{
				Buffer.BlockCopy(array3, 0, array, num10, array3.Length);
				num10 += array3.Length;
			}
		}
		for (int m = 0; m < aj; m++)
		{
			byte[] array4 = ((ai.ColorStreams == null) ? null : ai.ColorStreams[m]);
			if (array4 != null && array4.Length != 0)
			{
				Buffer.BlockCopy(array4, 0, array, num10, array4.Length);
				num10 += array4.Length;
			}
		}
		// The final position must match the precomputed size, so every stream must be exactly as
		// long as its recorded length.
		if (num10 != array.Length)
		{
			throw new InvalidDataException(EncodedStringTable.dQ());
		}
		return array;
	}
}
