/*
 * Declares the codec's data holders and OshCrypto, a set of cryptographic routines: random bytes,
 * constant-time comparison, SHA-256 and HMAC, HKDF, AES-256-CTR, ChaCha20 and Poly1305, joined
 * into an authenticated seal/open pair with two suites. Sceller first derives per-message keys:
 * suite 1 expands the key with HKDF into an encryption half and a MAC half, and suite 2 takes a
 * one-time Poly1305 key from ChaCha20 block 0. It then encrypts the payload and writes a 16-byte
 * tag over the additional data, the ciphertext and both lengths. Ouvrir recomputes that tag,
 * compares it in constant time and decrypts only when it matches. The shared static state is one
 * random generator, guarded by a lock, and a fixed byte prefix used in suite 1 key derivation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;

using UnityEngine;
using System.Security.Cryptography;
using App.Encoding;

public static partial class MeshCodec {
	public sealed partial class OptionsGcode {
		/// <summary>
		/// Each of these character-keyed dictionaries starts empty.
		/// </summary>
		public Dictionary<char, byte> decimales = new Dictionary<char, byte>();
		public Dictionary<char, bool> zerosDeFinConserves = new Dictionary<char, bool>();
		public Dictionary<char, bool> zeroDeTeteGarde = new Dictionary<char, bool>();
	}

	public sealed class SlicedGeometryEncoding {
		public double bedWidthMm, bedDepthMm, stepMm, stepXMm, stepYMm;
		/// <summary>
		/// NaN, zero or a negative stepMm all make this false, because the comparison is strictly
		/// greater than zero.
		/// </summary>
		public bool HasBed { get{return stepMm > 0;} }
		public bool Uses24Bits {
			// Reports whether fields24 holds any characters; fieldsNative plays no part in this
			// test.
			get{return fields24.Length > 0;}
		}
		public string fields24 = EncodedStringTable.a(); public string fieldsNative = EncodedStringTable.a();
	}

	/// <summary>
	/// Keeps column arrays of four element types side by side; Geometry is created with the object,
	/// so it is never null on a fresh instance.
	/// </summary>
	private sealed class SectionState {
		public bool[] BoolColumns;
		public long[] LongColumns;
		public double[] DoubleColumns;
		public Dictionary<int, long>[] DictionaryColumns;
		public SlicedGeometryEncoding Geometry = new SlicedGeometryEncoding();
	}

	private sealed class BlockIndex {
		public byte Kind;
		public int Index;
		public long Offset;
		public int[] Indices;
		public long[] Offsets;
		public int Count;
	}

	public static class OshCrypto {
		/// <summary>
		/// TagSize is the length of the truncated tag, and the seal and open paths copy and compare
		/// exactly this many bytes.
		/// </summary>
		internal const int TagSize = 16;
		internal const int NonceSize = 12;
		internal const int KeySize = 32;
		private const int BlockSize = 16;
		/// <summary>
		/// Bounds the two scratch buffers in AesCtr, so one call allocates at most 128 KiB however
		/// long its input is.
		/// </summary>
		private const int ChunkSize = 65536;
		/// <summary>
		/// These suite numbers match the literals 1 and 2 that Sceller and Ouvrir test.
		/// </summary>
		internal const byte SuiteAesCtr = 1;
		internal const byte SuiteChaCha20 = 2;

		/// <summary>
		/// One generator is shared by every caller, and Aleatoire locks on it so that concurrent
		/// calls do not use it at the same moment.
		/// </summary>
		private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
		/// <summary>
		/// BuildNonce prepends these UTF-8 bytes to the 12-byte nonce to form the HKDF info for
		/// suite 1.
		/// </summary>
		private static readonly byte[] NoncePrefix = Encoding.UTF8.GetBytes(EncodedStringTable.id());

		public static byte[] Aleatoire(int n) { byte[] ba = new byte[n]; lock (Rng) Rng.GetBytes(ba); return ba; }

		/// <summary>Compares two buffer ranges in constant time.</summary>
		/// <param name="n">test size</param>
		/// <returns>whether they are equal</returns>
		public static bool EgaliteTempsConstant(byte[] a, int oa, byte[] b, int ob, int n) {
			if (a == null || b == null) return false;
			// A null array, a negative offset or length, or a range that runs past either array
			// returns false instead of throwing.
			if (oa < 0 || ob < 0 || n < 0 || oa + n > a.Length || ob + n > b.Length) return false;
			int v = 0;
			// Every byte pair is XORed into v with no early exit, so the running time depends on n
			// and not on where the first difference lies.
			for (int i = 0; i < n; i++) v |= a[oa + i] ^ b[ob + i];
			return v == 0;
		}

		/// <summary>Computes data hash.</summary>
		/// <param name="data">data to calculate the hash</param>
		/// <returns>SHA-256 hash</returns>
		public static byte[] Sha256(byte[] data, int offset, int longueur) {
			using (SHA256 sha = SHA256.Create()) {
				// A call covering the whole array uses ComputeHash directly; any sub-range goes
				// through TransformFinalBlock and is then read back from Hash.
				if (offset == 0 && longueur == data.Length) return sha.ComputeHash(data);
				sha.TransformFinalBlock(data, offset, longueur);
				return sha.Hash;
			}
		}

		/// <summary>HMAC SHA-256.</summary>
		/// <param name="cle">key</param>
		/// <param name="data">data</param>
		/// <returns>MAC value of 32 bytes</returns>
		public static byte[] HmacSha256(byte[] cle, byte[] data) {
			using (HMACSHA256 hmac = new HMACSHA256(cle)) return hmac.ComputeHash(data);
		}

		// HKDF (RFC 5869) with HMAC-SHA-256.
		/// <summary>Extraction: <c>PRK = HMAC(sel, ikm)</c>.</summary>
		/// <param name="sel">if empty, 32 null bytes used</param>
		/// <param name="ikm">input key material</param>
		/// <returns>PRK of 32 bytes</returns>
		public static byte[] HkdfExtract(byte[] sel, byte[] ikm) {
			// A null or empty salt is replaced by 32 zero bytes, so both cases give the same PRK.
			if (sel == null || sel.Length == 0) sel = new byte[KeySize];
			return HmacSha256(sel, ikm);
		}

		/// <summary>Expansion. <c>L</c> must be contained in [0, 8160].</summary>
		/// <param name="prk">pseudo-random key</param>
		/// <param name="info">context</param>
		/// <param name="L">size</param>
		/// <returns>output key material</returns>
		public static byte[] HkdfExpand(byte[] prk, byte[] info, int L) {
			// The block counter is a single byte running from 1 to 255, and each HMAC output is 32
			// bytes, so 255 × 32 = 8160 bytes is the largest output.
			if (L < 0 || L > 8160) throw new ArgumentOutOfRangeException(EncodedStringTable.iA(), EncodedStringTable.ia());
			if (info == null) info = new byte[0];
			byte[] T = new byte[L];
			using (HMACSHA256 hmac = new HMACSHA256(prk)) {
				byte[] prev = new byte[0];
				int v = 0, i = 1;
				// Each round hashes the previous block, then info, then the counter byte. For L =
				// 40, round 1 copies 32 bytes and round 2 copies the remaining 8; L = 0 returns an
				// empty array without hashing.
				while (v < L) {
					byte[] bloc = new byte[prev.Length + info.Length + 1];
					Buffer.BlockCopy(prev, 0, bloc, 0, prev.Length);
					Buffer.BlockCopy(info, 0, bloc, prev.Length, info.Length);
					bloc[bloc.Length - 1] = (byte)i;
					prev = hmac.ComputeHash(bloc);
					int b = (L - v < prev.Length ? L - v : prev.Length);
					Buffer.BlockCopy(prev, 0, T, v, b);
					v += b; i++;
				}
			}
			return T;
		}

		/// <summary>Complete chain.</summary>
		/// <param name="ikm">input key material</param>
		/// <param name="sel">salt</param>
		/// <param name="info">context</param>
		/// <param name="L">size</param>
		/// <returns>derived key</returns>
		public static byte[] Hkdf(byte[] ikm, byte[] sel, byte[] info, int L) {
			return HkdfExpand(HkdfExtract(sel, ikm), info, L);
		}

		public static byte[] Hkdf(byte[] ikm, byte[] sel, string info, int L) {
			return Hkdf(ikm, sel, Encoding.UTF8.GetBytes(info), L);
		}

		/// <summary>AES-256 in CTR mode; the last 4 bytes of the counter block are incremented big-endian.</summary>
		/// <param name="cle">32-octet key</param>
		/// <param name="blocCompteurInitial">initial 16-octet counter block</param>
		/// <param name="src">source</param>
		/// <param name="srcOff">offset of the source</param>
		/// <param name="dst">destination table</param>
		/// <param name="dstOff">offset of the destination</param>
		/// <param name="longueur">length</param>
		public static void AesCtr(byte[] cle, byte[] blocCompteurInitial, byte[] src, int srcOff, byte[] dst, int dstOff, int longueur) {
			// A zero or negative length returns before any checks, so a bad key or counter block
			// goes unnoticed when there is nothing to encrypt.
			if (longueur <= 0) return;
			if (cle == null || cle.Length != KeySize) throw new ArgumentException(EncodedStringTable.iB());
			if (blocCompteurInitial == null || blocCompteurInitial.Length != 16) throw new ArgumentException(EncodedStringTable.ib());
			byte[] blocCompteur = new byte[16];
			// The caller's counter block is copied so that the increments below never change it.
			Buffer.BlockCopy(blocCompteurInitial, 0, blocCompteur, 0, 16);
			using (Aes aes = Aes.Create()) {
				// ECB with no padding encrypts each counter block independently, which turns AES
				// into a keystream generator; CTR mode is built by hand on top of it.
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.BlockSize = 128;
				aes.KeySize = 256;
				aes.Key = cle;
				using (ICryptoTransform xform = aes.CreateEncryptor()) {
					byte[] rencontree = new byte[ChunkSize];
					byte[] dejaChiffre = new byte[ChunkSize];
					int reste = longueur;
					while (reste > 0) {
						int fetch = (reste < ChunkSize ? reste : ChunkSize);
						// Rounds up to whole blocks; for fetch = 20 there are 2 blocks (32 bytes
						// of keystream), of which only 20 are used. Every chunk except the last
						// holds the full 65536 bytes, so only the last chunk can waste keystream.
						int nblocs = (fetch + 16 - 1) / 16;
						int l16 = nblocs * 16;
						for (int b = 0; b < nblocs; b++) {
							Buffer.BlockCopy(blocCompteur, 0, rencontree, b * 16, 16);
							// Adds one big-endian across bytes 12 to 15 only, carrying leftward.
							// For example, 00 00 00 FF becomes 00 00 01 00, and at FF FF FF FF the
							// counter wraps to zero without touching bytes 0 to 11.
							for (int k = 15; k >= 12; k--) { if (++blocCompteur[k] != 0) break; }
						}
						int produit = xform.TransformBlock(rencontree, 0, l16, dejaChiffre, 0);
						// If the encryptor holds back part of the output, flushing it with an
						// empty final block collects the rest; a result that is still short
						// throws.
						if (produit < l16) {
							byte[] pn = xform.TransformFinalBlock(new byte[0], 0, 0);
							if (pn != null && pn.Length > 0) { Buffer.BlockCopy(pn, 0, dejaChiffre, produit, pn.Length); produit += pn.Length; }
						}
						if (produit < l16) throw new CryptographicException(EncodedStringTable.iC());
						// XOR with the keystream makes this one routine serve both encryption and
						// decryption.
						for (int i = 0; i < fetch; i++) dst[dstOff + i] = (byte)(src[srcOff + i] ^ dejaChiffre[i]);
						srcOff += fetch; dstOff += fetch;
						reste -= fetch;
					}
				}
			}
		}

		private static uint RotateLeft32(uint value, int count) {
			return value << count | value >> (32 - count);
		}

		private static uint ReadUInt32Le(byte[] ba, int offset) {
			return ba[offset] | (uint)ba[offset + 1] << 8 | (uint)ba[offset + 2] << 16 | (uint)ba[offset + 3] << 24;
		}

		private static void WriteUInt32Le(uint value, byte[] ba, int offset) {
			ba[offset] = (byte)value;
			ba[offset + 1] = (byte)(value >> 8);
			ba[offset + 2] = (byte)(value >> 16);
			ba[offset + 3] = (byte)(value >> 24);
		}

		private static void WriteUInt64Le(ulong value, byte[] ba, int offset) {
			for (int i = 0; i < 8; i++) ba[offset + i] = (byte)(value >> 8 * i);
		}

		/// <summary>Produces one 64-byte ChaCha20 keystream block.</summary>
		public static void ChaCha20Bloc(byte[] cle, byte[] nonce12, uint compteur, byte[] sortie64, int offset) {
			uint[] etat = new uint[16];
			// Fixed ChaCha20 constant words fill state words 0 to 3. The key fills words 4 to 11,
			// the block counter word 12, and the nonce words 13 to 15, so cle needs at least 32
			// bytes and nonce12 at least 12.
			etat[0] = 0x61707865u; etat[1] = 0x3320646eu; etat[2] = 0x79622d32u; etat[3] = 0x6b206574u;
			for (int i = 0; i < 8; i++) etat[4 + i] = ReadUInt32Le(cle, i * 4);
			etat[12] = compteur;
			for (int i = 0; i < 3; i++) etat[13 + i] = ReadUInt32Le(nonce12, i * 4);
			uint[] x = (uint[])etat.Clone();
			// The first four groups of four indices are the columns and the last four are the
			// diagonals, so each of the 10 passes does two rounds, 20 rounds in all.
			int[] quarts = { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11, 15, 0, 5, 10, 15, 1, 6, 11, 12, 2, 7, 8, 13, 3, 4, 9, 14 };
			for (int tour = 0; tour < 10; tour++) {
				for (int q = 0; q < 32; q += 4) {
					int a = quarts[q], b = quarts[q + 1], c = quarts[q + 2], d = quarts[q + 3];
					x[a] += x[b]; x[d] = RotateLeft32(x[d] ^ x[a], 16);
					x[c] += x[d]; x[b] = RotateLeft32(x[b] ^ x[c], 12);
					x[a] += x[b]; x[d] = RotateLeft32(x[d] ^ x[a], 8);
					x[c] += x[d]; x[b] = RotateLeft32(x[b] ^ x[c], 7);
				}
			}
			// Adding the original input state to the mixed words before writing them out
			// little-endian is what keeps the block function from being inverted.
			for (int i = 0; i < 16; i++) WriteUInt32Le(x[i] + etat[i], sortie64, offset + i * 4);
		}

		public static void ChaCha20(byte[] cle, byte[] nonce12, uint compteurInitial, byte[] src, int srcOff, byte[] dst, int dstOff, int longueur) {
			byte[] bloc = new byte[64];
			uint compteur = compteurInitial;
			int reste = longueur;
			// Each 64-byte block uses the next counter value. For 100 bytes starting at counter c,
			// block c covers 64 bytes and block c+1 the remaining 36.
			while (reste > 0) {
				ChaCha20Bloc(cle, nonce12, compteur, bloc, 0);
				int n = (reste < 64 ? reste : 64);
				for (int i = 0; i < n; i++) dst[dstOff + i] = (byte)(src[srcOff + i] ^ bloc[i]);
				srcOff += n; dstOff += n;
				reste -= n;
				compteur++;
			}
		}

		/// <summary>AEAD seal: suite 1 = AES-256-CTR with HMAC-SHA-256, suite 2 = ChaCha20-Poly1305.</summary>
		/// <param name="suite">1 or 2</param>
		/// <param name="k">32-octet key</param>
		/// <param name="nonce12">12-byte nonce</param>
		/// <param name="src">plaintext source</param>
		/// <param name="srcOff">offset of the source</param>
		/// <param name="dst">encrypt destination</param>
		/// <param name="dstOff">offset of the encrypt destination</param>
		/// <param name="longueur">length</param>
		/// <param name="aad">additional data</param>
		/// <param name="aadOff">offset of aad</param>
		/// <param name="aadLen">length of aad</param>
		/// <param name="etiquette">destination for 16-byte tag</param>
		/// <param name="etiquetteOff">offset destination for the tag</param>
		public static void Sceller(byte suite, byte[] k, byte[] nonce12, byte[] src, int srcOff, byte[] dst, int dstOff, int longueur, byte[] aad, int aadOff, int aadLen, byte[] etiquette, int etiquetteOff) {
			if (nonce12 == null || nonce12.Length != 12) throw new ArgumentException(EncodedStringTable.ic());
			if (suite == 1) {
				byte[] aadb = BuildNonce(nonce12);
				// k is used directly as the HKDF PRK, with no extract step. The 64 output bytes
				// split into an encryption key (bytes 0–31) and a MAC key (bytes 32–63), so the
				// same k with a different nonce gives different subkeys.
				byte[] kdf = HkdfExpand(k, aadb, 64);
				byte[] ke = new byte[KeySize]; Buffer.BlockCopy(kdf, 0, ke, 0, KeySize);
				byte[] ka = new byte[KeySize]; Buffer.BlockCopy(kdf, KeySize, ka, 0, KeySize);
				byte[] counter = new byte[16];
				Buffer.BlockCopy(nonce12, 0, counter, 0, 12);
				// The counter block is the nonce followed by big-endian 1, so the first keystream
				// block uses counter 1.
				counter[12] = 0; counter[13] = 0; counter[14] = 0; counter[15] = 1;
				AesCtr(ke, counter, src, srcOff, dst, dstOff, longueur);
				// The tag is computed over the ciphertext just written to dst, not over the
				// plaintext, so Ouvrir can check it before decrypting.
				Buffer.BlockCopy(ComputeHmacTag(ka, aad, aadOff, aadLen, dst, dstOff, longueur), 0, etiquette, etiquetteOff, 16);
			} else if (suite == 2) {
				byte[] ks = new byte[64];
				// Block 0 of the keystream supplies the one-time Poly1305 key, and the payload is
				// encrypted from counter 1 onward, so the two never share keystream.
				ChaCha20Bloc(k, nonce12, 0, ks, 0);
				byte[] clePolyRec = new byte[32]; Buffer.BlockCopy(ks, 0, clePolyRec, 0, 32);
				ChaCha20(k, nonce12, 1, src, srcOff, dst, dstOff, longueur);
				byte[] aadk = ComputePoly1305Tag(clePolyRec, aad, aadOff, aadLen, dst, dstOff, longueur);
				Buffer.BlockCopy(aadk, 0, etiquette, etiquetteOff, 16);
			} else throw new ArgumentException(EncodedStringTable.iD() + suite + EncodedStringTable.cW());
		}

		/// <summary>AEAD open. Returns true if the tag is valid (and plaintext decrypted).</summary>
		/// <param name="suite">1 or 2</param>
		/// <param name="k">32-octet key</param>
		/// <param name="nonce12">12-byte nonce</param>
		/// <param name="src">ciphertext source</param>
		/// <param name="srcOff">offset of the source</param>
		/// <param name="dst">plaintext destination</param>
		/// <param name="dstOff">offset of the destination</param>
		/// <param name="longueur">length</param>
		/// <param name="aad">additional data</param>
		/// <param name="aadOff">offset of aad</param>
		/// <param name="aadLen">length of aad</param>
		/// <param name="etiquette">expected 16-byte tag</param>
		/// <param name="etiquetteOff">offset of the tag</param>
		/// <returns>whether valid</returns>
		public static bool Ouvrir(byte suite, byte[] k, byte[] nonce12, byte[] src, int srcOff, byte[] dst, int dstOff, int longueur, byte[] aad, int aadOff, int aadLen, byte[] etiquette, int etiquetteOff) {
			// Unlike Sceller, a bad nonce here returns false instead of throwing.
			if (nonce12 == null || nonce12.Length != 12) return false;
			if (suite == 1) {
				byte[] aadb = BuildNonce(nonce12);
				byte[] kdf = HkdfExpand(k, aadb, 64);
				byte[] ka = new byte[KeySize]; Buffer.BlockCopy(kdf, KeySize, ka, 0, KeySize);
				// The tag is checked before anything is decrypted, so dst is left untouched
				// whenever the method returns false.
				byte[] verif = ComputeHmacTag(ka, aad, aadOff, aadLen, src, srcOff, longueur);
				if (!EgaliteTempsConstant(verif, 0, etiquette, etiquetteOff, 16)) return false;
				byte[] ke = new byte[KeySize]; Buffer.BlockCopy(kdf, 0, ke, 0, KeySize);
				byte[] counter = new byte[16];
				Buffer.BlockCopy(nonce12, 0, counter, 0, 12);
				counter[12] = 0; counter[13] = 0; counter[14] = 0; counter[15] = 1;
				AesCtr(ke, counter, src, srcOff, dst, dstOff, longueur);
				return true;
			} else if (suite == 2) {
				byte[] rk = new byte[64];
				ChaCha20Bloc(k, nonce12, 0, rk, 0);
				byte[] cle = new byte[32]; Buffer.BlockCopy(rk, 0, cle, 0, 32);
				byte[] verif = ComputePoly1305Tag(cle, aad, aadOff, aadLen, src, srcOff, longueur);
				if (!EgaliteTempsConstant(verif, 0, etiquette, etiquetteOff, 16)) return false;
				ChaCha20(k, nonce12, 1, src, srcOff, dst, dstOff, longueur);
				return true;
			}
			// An unknown suite reports failure rather than throwing.
			return false;
		}

		private static byte[] BuildNonce(byte[] n) {
			byte[] v = new byte[NoncePrefix.Length + 12];
			Buffer.BlockCopy(NoncePrefix, 0, v, 0, NoncePrefix.Length);
			Buffer.BlockCopy(n, 0, v, NoncePrefix.Length, 12);
			return v;
		}

		/// <summary>
		/// Computes HMAC over aad, then the ciphertext, then the two lengths as 64-bit
		/// little-endian values, and keeps the first 16 of the 32 output bytes. The length trailer
		/// keeps the boundary clear: aad "ab" with ciphertext "c" hashes differently from aad "a"
		/// with ciphertext "bc".
		/// </summary>
		private static byte[] ComputeHmacTag(byte[] cleIntegrite, byte[] aad, int aadOff, int aadLen, byte[] ct, int ctOff, int ctLen) {
			byte[] pr = new byte[16];
			WriteUInt64Le((ulong)(uint)aadLen, pr, 0);
			WriteUInt64Le((ulong)(uint)ctLen, pr, 8);
			using (HMACSHA256 mac = new HMACSHA256(cleIntegrite)) {
				if (aadLen > 0) mac.TransformBlock(aad, aadOff, aadLen, null, 0);
				if (ctLen > 0) mac.TransformBlock(ct, ctOff, ctLen, null, 0);
				mac.TransformFinalBlock(pr, 0, 16);
				byte[] h = mac.Hash;
				byte[] tag = new byte[16];
				Buffer.BlockCopy(h, 0, tag, 0, 16);
				return tag;
			}
		}

		private static byte[] ComputePoly1305Tag(byte[] cle, byte[] aad, int aadOff, int aadLen, byte[] ct, int ctOff, int ctLen) {
			Poly1305 p = new Poly1305(cle);
			// Pads each part with zeros to a multiple of 16. For aadLen 20, (16 − 4) % 16 = 12
			// zeros are added; for aadLen 32, (16 − 0) % 16 = 0 are added.
			if (aadLen > 0) { p.Ajouter(aad, aadOff, aadLen); p.AjouterZeros((16 - aadLen % 16) % 16); }
			if (ctLen > 0) { p.Ajouter(ct, ctOff, ctLen); p.AjouterZeros((16 - ctLen % 16) % 16); }
			byte[] pr = new byte[16];
			WriteUInt64Le((ulong)(uint)aadLen, pr, 0);
			WriteUInt64Le((ulong)(uint)ctLen, pr, 8);
			p.Ajouter(pr, 0, 16);
			return p.Terminer();
		}

		public sealed class Poly1305 {
			/// <summary>
			/// r is held as five 26-bit limbs. S is 5·R because 2^130 ≡ 5 modulo 2^130 − 5, so
			/// partial products that reach past the top limb fold back in multiplied by 5.
			/// </summary>
			private readonly uint R0, R1, R2, R3, R4;
			private readonly uint S1, S2, S3, S4;
			private readonly uint K0, K1, K2, K3;
			/// <summary>
			/// The accumulator h is also held in 26-bit limbs; PendingBytes and BufferedCount hold
			/// a partial block between calls.
			/// </summary>
			private uint Acc0, Acc1, Acc2, Acc3, Acc4;
			private int BufferedCount;
			private readonly byte[] PendingBytes = new byte[16];

			public Poly1305(byte[] cle32) {
				if (cle32 == null || cle32.Length != KeySize) throw new ArgumentException(EncodedStringTable.Jn());
				uint t0 = ReadUInt32Le(cle32, 0);
				uint t1 = ReadUInt32Le(cle32, 4);
				uint t2 = ReadUInt32Le(cle32, 8);
				uint t3 = ReadUInt32Le(cle32, 12);
				// Each mask both cuts a 26-bit limb out of the first 16 key bytes and clears the
				// bits that Poly1305 clamping requires to be zero in r.
				R0 = t0 & 0x3ffffffu;
				R1 = (t0 >> 26 | t1 << 6) & 0x3ffff03u;
				R2 = (t1 >> 20 | t2 << 12) & 0x3ffc0ffu;
				R3 = (t2 >> 14 | t3 << 18) & 0x3f03fffu;
				R4 = t3 >> 8 & 0x00fffffu;
				S1 = R1 * 5u; S2 = R2 * 5u; S3 = R3 * 5u; S4 = R4 * 5u;
				K0 = ReadUInt32Le(cle32, 16);
				K1 = ReadUInt32Le(cle32, 20);
				K2 = ReadUInt32Le(cle32, 24);
				K3 = ReadUInt32Le(cle32, 28);
			}

			private void ProcessBlock(byte[] m, int o, uint hibit) {
				// Reads the 16-byte block at byte offsets 0, 3, 6, 9 and 12 with shifts 0, 2, 4, 6
				// and 8 to form five 26-bit limbs. hibit = 2^24 in the top limb is the 2^128 bit
				// that marks a full block.
				Acc0 += ReadUInt32Le(m, o) & 0x3ffffffu;
				Acc1 += (ReadUInt32Le(m, o + 3) >> 2) & 0x3ffffffu;
				Acc2 += (ReadUInt32Le(m, o + 6) >> 4) & 0x3ffffffu;
				Acc3 += (ReadUInt32Le(m, o + 9) >> 6) & 0x3ffffffu;
				Acc4 += (ReadUInt32Le(m, o + 12) >> 8) | hibit;
				ulong d0 = (ulong)Acc0 * R0 + (ulong)Acc1 * S4 + (ulong)Acc2 * S3 + (ulong)Acc3 * S2 + (ulong)Acc4 * S1;
				ulong d1 = (ulong)Acc0 * R1 + (ulong)Acc1 * R0 + (ulong)Acc2 * S4 + (ulong)Acc3 * S3 + (ulong)Acc4 * S2;
				ulong d2 = (ulong)Acc0 * R2 + (ulong)Acc1 * R1 + (ulong)Acc2 * R0 + (ulong)Acc3 * S4 + (ulong)Acc4 * S3;
				ulong d3 = (ulong)Acc0 * R3 + (ulong)Acc1 * R2 + (ulong)Acc2 * R1 + (ulong)Acc3 * R0 + (ulong)Acc4 * S4;
				ulong d4 = (ulong)Acc0 * R4 + (ulong)Acc1 * R3 + (ulong)Acc2 * R2 + (ulong)Acc3 * R1 + (ulong)Acc4 * R0;
				// Carries pass upward limb by limb; the carry out of the top limb is multiplied by
				// 5 and added into limb 0, with one further carry into limb 1.
				ulong c = d0 >> 26; Acc0 = (uint)(d0 & 0x3ffffffUL);
				d1 += c; c = d1 >> 26; Acc1 = (uint)(d1 & 0x3ffffffUL);
				d2 += c; c = d2 >> 26; Acc2 = (uint)(d2 & 0x3ffffffUL);
				d3 += c; c = d3 >> 26; Acc3 = (uint)(d3 & 0x3ffffffUL);
				d4 += c; c = d4 >> 26; Acc4 = (uint)(d4 & 0x3ffffffUL);
				Acc0 += (uint)c * 5u; c = Acc0 >> 26; Acc0 &= 0x3ffffffu;
				Acc1 += (uint)c;
			}

			public void Ajouter(byte[] m, int o, int n) {
				if (n <= 0) return;
				// Fills a waiting partial block first. For example, with 10 bytes buffered and n =
				// 20, 6 bytes complete the block, which is processed, and the remaining 14 are
				// buffered.
				if (BufferedCount > 0) {
					int prise = BlockSize - BufferedCount;
					if (prise > n) prise = n;
					Buffer.BlockCopy(m, o, PendingBytes, BufferedCount, prise);
					BufferedCount += prise; o += prise; n -= prise;
					if (BufferedCount < BlockSize) return;
					ProcessBlock(PendingBytes, 0, 0x1000000u);
					BufferedCount = 0;
				}
				while (n >= BlockSize) {
					ProcessBlock(m, o, 0x1000000u);
					o += BlockSize; n -= BlockSize;
				}
				// A trailing partial block is only buffered here; it is processed by a later
				// Ajouter or by Terminer.
				if (n > 0) {
					Buffer.BlockCopy(m, o, PendingBytes, 0, n);
					BufferedCount = n;
				}
			}

			public void AjouterZeros(int n) {
				if (n <= 0) return;
				// The zero buffer is at least 16 bytes long, which is more than the n bytes
				// Ajouter reads.
				byte[] zeros = new byte[n <= BlockSize ? BlockSize : n];
				Ajouter(zeros, 0, n);
			}

			public byte[] Terminer() {
				if (BufferedCount > 0) {
					// A final partial block gets a 0x01 byte after its data and is processed with
					// hibit 0, since the marker bit already sits inside the 16 bytes.
					PendingBytes[BufferedCount] = 1;
					for (int i = BufferedCount + 1; i < BlockSize; i++) PendingBytes[i] = 0;
					ProcessBlock(PendingBytes, 0, 0u);
					BufferedCount = 0;
				}
				// A full carry pass leaves each limb within 26 bits before the final reduction.
				uint c = Acc1 >> 26; Acc1 &= 0x3ffffffu;
				Acc2 += c; c = Acc2 >> 26; Acc2 &= 0x3ffffffu;
				Acc3 += c; c = Acc3 >> 26; Acc3 &= 0x3ffffffu;
				Acc4 += c; c = Acc4 >> 26; Acc4 &= 0x3ffffffu;
				Acc0 += c * 5u; c = Acc0 >> 26; Acc0 &= 0x3ffffffu;
				Acc1 += c;
				// g = h + 5 − 2^130. If g4 ends up negative (top bit set), the mask becomes 0 and
				// h is kept; otherwise the mask is all ones and g replaces h. The choice is made
				// with masks, not a branch.
				uint g0 = Acc0 + 5u; c = g0 >> 26; g0 &= 0x3ffffffu;
				uint g1 = Acc1 + c; c = g1 >> 26; g1 &= 0x3ffffffu;
				uint g2 = Acc2 + c; c = g2 >> 26; g2 &= 0x3ffffffu;
				uint g3 = Acc3 + c; c = g3 >> 26; g3 &= 0x3ffffffu;
				uint g4 = Acc4 + c - (1u << 26);
				uint masque = (g4 >> 31) - 1u;
				g0 &= masque; g1 &= masque; g2 &= masque; g3 &= masque; g4 &= masque;
				masque = ~masque;
				Acc0 = Acc0 & masque | g0;
				Acc1 = Acc1 & masque | g1;
				Acc2 = Acc2 & masque | g2;
				Acc3 = Acc3 & masque | g3;
				Acc4 = Acc4 & masque | g4;
				// Packs the five limbs into four 32-bit words, 128 bits, ignoring bits above
				// 2^128.
				uint h0 = Acc0 | Acc1 << 26;
				uint h1 = Acc1 >> 6 | Acc2 << 20;
				uint h2 = Acc2 >> 12 | Acc3 << 14;
				uint h3 = Acc3 >> 18 | Acc4 << 8;
				// Adds the second key half s with carries between words; the carry out of the last
				// word is dropped, which reduces the sum modulo 2^128.
				ulong f = (ulong)h0 + K0; h0 = (uint)f;
				f = (ulong)h1 + K1 + (f >> 32); h1 = (uint)f;
				f = (ulong)h2 + K2 + (f >> 32); h2 = (uint)f;
				f = (ulong)h3 + K3 + (f >> 32); h3 = (uint)f;
				byte[] tag = new byte[BlockSize];
				WriteUInt32Le(h0, tag, 0);
				WriteUInt32Le(h1, tag, 4);
				WriteUInt32Le(h2, tag, 8);
				WriteUInt32Le(h3, tag, 12);
				return tag;
			}
		}
	}
}
