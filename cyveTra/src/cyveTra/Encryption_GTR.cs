/*
 * Encrypts and decrypts byte buffers or text with AES in CBC mode with PKCS7 padding, using the
 * key rebuilt by GetDefaultKey and a fresh zero-filled IV of MAX_IV_SIZE bytes. Each public
 * Encrypt and Decrypt overload cuts the range [from, to) out of its input with enlever_header and
 * runs the cipher on that range. When keepHeader is true, it then puts the first from bytes of the
 * input back, unchanged, in front of the result. DecryptSafe takes the same path with a decryptor
 * that keeps whatever was decrypted before an error. The conversion helpers pack numbers, Vector3
 * values and rows of ints as fixed-size records back to back with no length prefix, so the reader
 * must know the element type and, for 2D data, the row width.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace cyveTra {
    public partial class Encryption_GTR {

        //  Encrypt/Decrypt
        //  Chiffre les buffers ou le texte complet ; la zone [from, to] est chiffrée
        //  si keepHeader=True le header (avant from) est conservé en clair devant le résultat

        public static byte[] Encrypt(string plain, bool keepHeader = false, int from = 0, int to = -1) {
            // A to of -1, or one past the end, is clamped to the string length. For example, a
            // 10-character string with from=3 and to=-1 encrypts characters 3 to 9, which is 7
            // characters.
            to = (to == -1 || to >= plain.Length) ? plain.Length : to;
            // The character range is cut first and then encoded to UTF-8. The byte overload gets
            // keepHeader=false and the default range, so it encrypts the whole cut buffer.
            byte[] res = Encrypt(StringToByte(new string(plain.ToCharArray().Skip(from).Take(to - from).ToArray())), false);
            if (keepHeader) {
                // The header is the first from characters, re-encoded to UTF-8. Its byte length
                // can therefore exceed from when it holds non-ASCII characters, and a decryptor
                // must skip that many bytes, not from.
                byte[] header = StringToByte(new string(plain.Take(from).ToArray()));
                byte[] result = new byte[header.Length + res.Length];

                header.CopyTo(result, 0);
                res.CopyTo(result, header.Length);

                return result;
            }
            else {
                return res;
            }
        }
        public static byte[] Encrypt(byte[] plain, bool keepHeader = false, int from = 0, int to = -1) {
            // enlever_header returns a copy of plain[from, to). plain itself is not reassigned
            // despite the ref, so its header bytes are still there for the copy below.
            byte[] tmp = enlever_header(ref plain, from, to);
            byte[] key = GetDefaultKey();
            // The IV is a new 16-byte zero array on every call and Decrypt builds the same one, so
            // equal plaintexts under this key always give equal ciphertexts.
            byte[] iv = new byte[MAX_IV_SIZE];
            byte[] res = Encrypt(tmp, key, iv);
            if (keepHeader) {
                // Here the header is counted in bytes. For example, from=8 and a 20-byte range
                // give 8 + 32 = 40 bytes, because PKCS7 pads the 20 bytes up to two 16-byte
                // blocks.
                byte[] result = new byte[from + res.Length];
                if (from > 0) {
                    Buffer.BlockCopy(plain, 0, result, 0, from);
                }
                Buffer.BlockCopy(res, 0, result, from, res.Length);

                return result;
            }
            else {
                return res;
            }
        }
        /// <summary>
        /// Pins plaintextBytes and feeds it through a CryptoStream, which writes into a
        /// MemoryStream, copying the input in 8192-byte chunks.
        /// </summary>
        unsafe
            private static byte[] Encrypt(byte[] plaintextBytes, byte[] Key, byte[] IV) {
            if (plaintextBytes == null) throw new ArgumentNullException("plaintextBytes");
            if (Key == null) throw new ArgumentNullException("Key");
            if (IV == null) throw new ArgumentNullException("IV");
            using (var aes = System.Security.Cryptography.Aes.Create()) {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.BlockSize = 128;
                // KeySize follows the key length, so the 16-byte key from GetDefaultKey selects
                // AES-128. A key length that AES does not accept makes this setter throw.
                aes.KeySize = Key.Length * 8;

                // Create an encryptor object.
                using (var transform = aes.CreateEncryptor(Key, IV)) {
                    // The capacity is the input length plus one block, the most that PKCS7 padding
                    // can add, so the stream does not need to grow.
                    using (var ms = new System.IO.MemoryStream(plaintextBytes.Length +
                                                           (aes.BlockSize / 8))) {
                        // Create a crypto stream bound to the underlying memory stream and the symmetric
                        // algorithm object with the mode equal to Write
                        using (var encStream = new CryptoStream(ms,
                                               transform, CryptoStreamMode.Write)) {
                            // Get an unmanaged pointer to
                            // the beginning of the array.
                            fixed (byte* pPlaintext = plaintextBytes) {
                                // An empty input skips the loop, but FlushFinalBlock still writes
                                // one full padding block, so the result is 16 bytes.
                                int bytesRemaining = plaintextBytes.Length;
                                int srcIndex = 0;
                                byte[] buffer = new byte[8192];
                                while (bytesRemaining > 0) {
                                    // For example, 20000 bytes are written as 8192, then 8192,
                                    // then 3616.
                                    int bytesToWrite = ((bytesRemaining > 8192) ? 8192 : bytesRemaining);
                                    System.Runtime.InteropServices.Marshal.Copy(
                                        (IntPtr)(pPlaintext + srcIndex),
                                        buffer, 0, bytesToWrite);
                                    encStream.Write(buffer, 0, bytesToWrite);
                                    bytesRemaining -= bytesToWrite;
                                    srcIndex += bytesToWrite;
                                }
                            }

                            // Flush the last block.
                            encStream.FlushFinalBlock();
                            // This is read only after FlushFinalBlock, so the padded last block is
                            // part of the returned array.
                            return ms.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the strict variant: a wrong key, a length that is not a multiple of 16, or bad
        /// padding throws instead of returning partial data.
        /// </summary>
        public static byte[] Decrypt(byte[] cypher, bool keepHeader = false, int from = 0, int to = -1) {
            return Decrypt(cypher, keepHeader, from, to, Decrypt);
        }
        // Reads what a corrupted file still holds: a bad last block gives the bytes decrypted so far.
        public static byte[] DecryptSafe(byte[] cypher, bool keepHeader = false, int from = 0, int to = -1) {
            // Shares the range and header handling with Decrypt and differs only in the cipher
            // routine passed in.
            return Decrypt(cypher, keepHeader, from, to, DecryptSafeUnsafe);
        }
        /// <summary>
        /// from and to are byte offsets into cypher, and [from, to) must be exactly one ciphertext
        /// made by Encrypt. keepHeader copies cypher's first from bytes in front of the plaintext,
        /// mirroring the layout Encrypt(byte[], true, from) produces.
        /// </summary>
        private static byte[] Decrypt(byte[] cypher, bool keepHeader, int from, int to, Func<byte[], byte[], byte[], byte[]> decrypt) {
            byte[] res = decrypt(enlever_header(ref cypher, from, to), GetDefaultKey(), new byte[MAX_IV_SIZE]);
            if (keepHeader) {
                byte[] result = new byte[from + res.Length];
                Buffer.BlockCopy(cypher, 0, result, 0, from);
                Buffer.BlockCopy(res, 0, result, from, res.Length);

                return result;
            }
            else {
                return res;
            }
        }
        /// <summary>
        /// Assigning Key sets the key size to the key's own length. DecryptCbc then decrypts in one
        /// call and removes the PKCS7 padding.
        /// </summary>
        private static byte[] Decrypt(byte[] cipherText, byte[] Key, byte[] IV) {
            using (var aes = Aes.Create()) {
                aes.Key = Key;
                return aes.DecryptCbc(cipherText, IV, PaddingMode.PKCS7);
            }
        }

        /// <summary>
        /// The strict result is decoded as UTF-8. With keepHeader the header bytes are decoded too,
        /// so they must be UTF-8 text as well.
        /// </summary>
        public static string DecryptToString(byte[] cypher, bool keepHeader = false, int from = 0, int to = -1) {
            return ByteToString(Decrypt(cypher, keepHeader, from, to));
        }

        /// <summary>
        /// Reads through a CryptoStream into a buffer as long as the ciphertext. That length is
        /// enough because PKCS7 plaintext is always shorter than its ciphertext.
        /// </summary>
        private static byte[] DecryptSafeUnsafe(byte[] cipherText, byte[] Key, byte[] IV) {
            using (Aes aes = Aes.Create()) {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                int cipherLen = cipherText.Length;
                byte[] res = new byte[cipherLen];
                int read = 0;
                using (var msDecrypt = new System.IO.MemoryStream(cipherText)) {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
                        // Any exception ends the loop silently. read then holds the count of bytes
                        // the stream returned before the failure, and only those bytes are kept.
                        try {
                            int r;
                            while ((r = csDecrypt.Read(res, read, cipherLen - read)) > 0) {
                                read += r; //lit out.Read octets
                            }
                        }
                        catch {
                        }
                    }
                }
                // The buffer is returned as is only when it was filled. Otherwise it is trimmed to
                // read bytes; for example, 32 ciphertext bytes holding 20 plaintext bytes give
                // read=20 and a 20-byte copy.
                if (read == res.Length) {
                    return res;
                }
                else {
                    byte[] realRes = new byte[read];
                    Buffer.BlockCopy(res, 0, realRes, 0, read);

                    return realRes;
                }
            }
        }


        /// <summary>
        /// Returns a new copy of INPUT[from, to), where to=-1 means the end. A range outside INPUT,
        /// or to smaller than from, throws from the copy or the allocation.
        /// </summary>
        private static byte[] enlever_header(ref byte[] INPUT, int from, int to = -1) {
            //première etape enlever le header 
            if (to == -1) {
                to = INPUT.Length;
            }
            int tailleResultat = (to - from);
            byte[] resultat = new byte[tailleResultat];
            System.Array.Copy(INPUT, from, resultat, 0, tailleResultat);

            return resultat;
        }//

        /// <summary>
        /// Rebuilds the same 16-byte key on every call, so Encrypt and Decrypt agree without
        /// storing it. For each 4-byte block, both tables' slices are turned into ints with the
        /// GtkMeshOSHAlgorithm helpers, XORed, and written back into suffixpublic4.
        /// </summary>
        private static byte[] GetDefaultKey() {
            //base keys
            byte[] prefixLocal = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            byte[] suffixpublic4 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            int key_int_ref = 0;
            int suffix_int_ref = 0;

            //par bloc de 4 octets :
            //1. lire prefixLocal et convertir en key_int_ref ( int) les 4 octets du bloc via ByteArrayToInt32_fast
            //2. lire suffixpublic4 et convertir en suffix_int_ref ( int) les 4 octets du bloc via ByteArrayToInt32_fast
            //3. suffix_int_ref = suffix_int_ref xOR key_int_ref
            //4. convertir suffix_int_ref en tableau de 4 octets via Int32ToByteArray_fast
            //5. recopier ces octets dans suffixpublic4

            for (int boucl3 = 0; boucl3 < 16; boucl3 += 4) {
                int block_end = boucl3 + 4;
                // These calls only supply scratch arrays; the loop below overwrites their first
                // four bytes with the current block.
                byte[] key_byte_ref = GtkMeshOSHAlgorithm.Int32ToByteArray_fast(key_int_ref);
                byte[] suf_byte_ref = GtkMeshOSHAlgorithm.Int32ToByteArray_fast(suffix_int_ref);

                //recopier
                for (int indexrecop1 = boucl3, indexrecop2 = 0; indexrecop1 < block_end; indexrecop1++, indexrecop2++) {
                    key_byte_ref[indexrecop2] = prefixLocal[indexrecop1];
                    suf_byte_ref[indexrecop2] = suffixpublic4[indexrecop1];
                }
                key_int_ref = GtkMeshOSHAlgorithm.ByteArrayToInt32_fast(key_byte_ref, 0);
                suffix_int_ref = GtkMeshOSHAlgorithm.ByteArrayToInt32_fast(suf_byte_ref, 0);
                // For example, a block whose two ints are 0x0F0F0F0F and 0x00FF00FF becomes
                // 0x0FF00FF0.
                suffix_int_ref = suffix_int_ref ^ key_int_ref;
                suf_byte_ref = GtkMeshOSHAlgorithm.Int32ToByteArray_fast(suffix_int_ref);
                for (int index_pos = boucl3, index_pos2 = 0; index_pos < block_end; index_pos++, index_pos2++) {
                    suffixpublic4[index_pos] = suf_byte_ref[index_pos2]; //remettre dans suffix
                }
            }

            // Changing KEYCODE_LENGTH or either table changes the key, and data encrypted before
            // the change then no longer decrypts.
            byte[] rvk = new byte[KEYCODE_LENGTH];
            Array.Copy(suffixpublic4, rvk, KEYCODE_LENGTH); //on ne récupére que les 16 octets
            return rvk;
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes writes no byte-order mark, so the bytes hold only the text.
        /// </summary>
        private static byte[] StringToByte(string input) {           // string (texte uniquement) to byte[]
            return encoderUTF8.GetBytes(input);
        }
        private static string ByteToString(byte[] input) {
            return encoderUTF8.GetString(input);
        }
        //static function arrays to byte[] //

        // <til>
        public static byte[] ConvertToByte(float[] tab_valeurs) {
            // Value i is written as 4 bytes at offset 4*i; byteToFloatArray reads them back in the
            // same order.
            int len_single = 4;
            byte[] res = new byte[len_single * tab_valeurs.Length];
            int res_index = 0;
            for (int i = 0; i < tab_valeurs.Length; i++) {
                GtkMeshOSHAlgorithm.SingleToByteArray_fast(tab_valeurs[i], ref res, res_index);
                res_index += len_single;

            }
            return res;

        }
        public static byte[] ConvertToByte(int[] tab_valeurs) {
            int len_single = 4;
            byte[] res = new byte[len_single * tab_valeurs.Length];
            int res_index = 0;
            for (int i = 0; i < tab_valeurs.Length; i++) {
                // Value i is written at offset 4*i; byteToIntArray is the matching reader.
                GtkMeshOSHAlgorithm.Int32ToByteArray_fast(tab_valeurs[i], ref res, res_index);
                res_index += len_single;
            }

            return res;
        }
        public static byte[] ConvertToByte(double[] tab_valeurs) {
            // Each value takes 8 bytes, so value i is at offset 8*i; byteToDoubleArray is the
            // matching reader.
            int len_single = 8;
            byte[] res = new byte[len_single * tab_valeurs.Length];
            int res_index = 0;
            for (int i = 0; i < tab_valeurs.Length; i++) {
                GtkMeshOSHAlgorithm.DoubleToByteArray_fast(tab_valeurs[i], ref res, res_index);
                res_index += len_single;
            }

            return res;
        }
        public static byte[] ConvertToByte(Vector3[] tab_valeurs) {
            // Each vector takes 12 bytes, x then y then z. Add_Vector3 moves res_index forward by
            // 12 on each call.
            byte[] res = new byte[tab_valeurs.Length * 12];
            int res_index = 0;
            for (int i = 0; i < tab_valeurs.Length; i++) {
                Add_Vector3(ref res, ref tab_valeurs[i], ref res_index);
            }

            return res;
        }
        public static byte[] ConvertToByte(int[][] tab_valeurs) { //tab_valeurs.Length= size_variable | tab_valeurs[0].Length = size_dimension2
            // The output size comes from row 0, so every row must have tab_valeurs[0].Length
            // values. For example, 3 rows of 5 give 60 bytes. An empty outer array throws here.
            byte[] res = new byte[4 * tab_valeurs[0].Length * tab_valeurs.Length];
            int res_index = 0;
            for (int i = 0; i < tab_valeurs.Length; i++) {
                byte[] tmp_res = ConvertToByte(tab_valeurs[i]);
                Array.Copy(tmp_res, 0, res, res_index, tmp_res.Length);
                res_index += tmp_res.Length;
            }

            return res;
        }
        // </til>


        // <byte[] to array>
        public static float[] byteToFloatArray(byte[] binaire, int start = -1, int longueur = -1) {
            int LEN_OBJ = 4;
            // Negative start or longueur mean the buffer start and the rest of the buffer. For
            // example, start=8 and longueur=-1 on a 24-byte buffer give longueur 16 and four
            // floats read at 8, 12, 16 and 20; longueur is expected to be a multiple of 4.
            if (start < 0) {
                start = 0;
            }
            if (longueur < 0) {
                longueur = binaire.Length - start;
            }
            float[] res = new float[longueur / LEN_OBJ];
            int res_index = 0;
            for (int i = start; i < (start + longueur); i += LEN_OBJ) {
                res[res_index] = GtkMeshOSHAlgorithm.ByteArrayToSingle_fast(binaire, i);
                res_index++;
            }

            return res;
        }
        public static int[] byteToIntArray(byte[] binaire) {
            int LEN_OBJ = 4;
            // The buffer length is expected to be a multiple of 4, as ConvertToByte(int[])
            // produces.
            int[] res = new int[binaire.Length / LEN_OBJ];
            int res_index = 0;
            for (int i = 0; i < binaire.Length; i += LEN_OBJ) {
                res[res_index] = GtkMeshOSHAlgorithm.ByteArrayToInt32_fast(binaire, i);
                res_index++;
            }

            return res;
        }
        public static double[] byteToDoubleArray(byte[] binaire) {
            int LEN_OBJ = 8;
            // The buffer length is expected to be a multiple of 8, as ConvertToByte(double[])
            // produces.
            double[] res = new double[binaire.Length / LEN_OBJ];
            int res_index = 0;
            for (int i = 0; i < binaire.Length; i += LEN_OBJ) {
                res[res_index] = BitConverter.ToDouble(binaire, i);
                res_index++;
            }

            return res;
        }
        public static Vector3[] byteToVector3Array(byte[] binaire, int start = -1, int longueur = -1) {
            int LEN_OBJ = 12;

            if (start < 0) {
                start = 0;
            }
            if (longueur < 0) {
                longueur = binaire.Length - start;
            }
            int end = start + longueur;
            Vector3[] res = new Vector3[longueur / LEN_OBJ];
            int res_index = 0;
            // The for loop only advances res_index because Bytes_to_Vector3 moves i forward by 12
            // itself.
            for (int i = start; i < end; res_index++) {
                res[res_index] = Bytes_to_Vector3(ref i, ref binaire);
            }

            return res;
        }
        public static int[][] byteToIntArray2D(byte[] binaire, int size_dimension2) {
            int[] byteToIntArrayLocal(byte[] binaireLOCAL, int offset, int size_dimension2LOCAL) {
                int LEN_OBJ = 4;
                int[] big_res = new int[size_dimension2LOCAL];
                int res_index = 0;
                int end = offset + size_dimension2LOCAL * LEN_OBJ;
                for (int i = offset; i < end; i += LEN_OBJ) {
                    big_res[res_index] = GtkMeshOSHAlgorithm.ByteArrayToInt32_fast(binaireLOCAL, i);
                    res_index++;
                }

                return big_res;
            }

            //size_variable x size_dimension2
            int big_len = 4 * size_dimension2;
            // Each row is 4*size_dimension2 bytes. For example, 60 bytes with size_dimension2=5
            // give 3 rows of 5 ints. A size_dimension2 of 0 makes big_len 0, and this division
            // throws.
            int[][] res = new int[binaire.Length / (big_len)][];
            int res_index = 0;
            for (int i = 0; i < binaire.Length; i += big_len) {
                res[res_index] = byteToIntArrayLocal(binaire, i, size_dimension2);
                res_index++;
            }

            return res;
        }
        // </byte[] to array>

        private static void Add_Vector3(ref byte[] RES, ref Vector3 vector, ref int id) {
            // Writes x, y and z at id, id+4 and id+8 and leaves id 12 bytes further on, so
            // successive calls pack vectors back to back.
            GtkMeshOSHAlgorithm.SingleToByteArray_fast(vector.x, ref RES, id);
            id = id + 4;
            GtkMeshOSHAlgorithm.SingleToByteArray_fast(vector.y, ref RES, id);
            id = id + 4;
            GtkMeshOSHAlgorithm.SingleToByteArray_fast(vector.z, ref RES, id);
            id = id + 4;
        }

        public static Vector3 Bytes_to_Vector3(ref int index_courant, ref byte[] BYTES_IN) {
            Vector3 RES = new Vector3();

            // Reads in the same x, y, z order that Add_Vector3 writes and moves index_courant past
            // the 12 bytes, so calls can be chained.
            RES.x = GtkMeshOSHAlgorithm.ByteArrayToSingle_fast(BYTES_IN, index_courant);
            index_courant = index_courant + 4;
            RES.y = GtkMeshOSHAlgorithm.ByteArrayToSingle_fast(BYTES_IN, index_courant);
            index_courant = index_courant + 4;
            RES.z = GtkMeshOSHAlgorithm.ByteArrayToSingle_fast(BYTES_IN, index_courant);
            index_courant = index_courant + 4;

            return RES;
        }

        private static int KEYCODE_LENGTH = 16;
        /// <summary>
        /// An AES IV must match the 16-byte block size, so this value cannot change on its own.
        /// </summary>
        private static int MAX_IV_SIZE = 16;
        private static Encoding encoderUTF8 = Encoding.UTF8;
    }
}
