using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Text;
using LightBuzz.Jpeg;
using System.Linq;

/// <summary>
/// Classe pour utiliser le framework OSH5 VCA (Vertex Colored Assets)
/// </summary>
public static partial class MeshCodec
{
    static int LoadModelData(byte[] inputData, out Vector3[][] poly_couches, out int[][] poly_tris,
        out Vector2[][] poly_uvs, out byte[][] tex, out int[] tex_w, out int[] tex_h,
        out Color[][] poly_couleurs,
        out string[] noms_couches, bool chargeVC = true)
    {
        nb_octets_forme_lue = inputData.Length;

        List<string> nomsEntries;
        List<byte[]> dataEntries;
        unzip(inputData, out nomsEntries, out dataEntries);
        string nom, ext2;
        // Le blob proto, aucune forme/texture si nul
        byte[] protoData = new byte[0];
        
        Dictionary<string, byte[]> tex_dico = new Dictionary<string, byte[]>();
        Dictionary<string, int[]> tex_wh_dico = new Dictionary<string, int[]>();
        string[] t;

        for (int si = 0; si < nomsEntries.Count; si++)
        {
            nom = Path.GetExtension(nomsEntries[si]).ToLowerInvariant();
            ext2 = Path.GetFileNameWithoutExtension(nomsEntries[si]).ToLowerInvariant();

            //Lire une texture
            if (Path.GetDirectoryName(nomsEntries[si]).ToLowerInvariant().ToLowerInvariant().Contains("texture"))
            {
                if (nom == ".jpeg" || nom == ".jpg")
                {
                    // Keys are normalised to forward slashes, a singular "texture/" folder, no
                    // leading slash and lower case, so they can match the names LoadMeshes returns
                    // in t. BMP entries skip this step and keep their raw entry name.
                    nomsEntries[si] = nomsEntries[si].Replace('\\', '/').Replace("textures/", "texture/");
                    if ((nomsEntries[si]).Length > 1 && (nomsEntries[si])[0] == '/')
                        nomsEntries[si] = (nomsEntries[si]).Substring(1);
                    nomsEntries[si] = (nomsEntries[si]).ToLowerInvariant();


                    JpegDecoder jpegDecoder = new JpegDecoder();
                    byte[] jpegBytes = dataEntries[si];
                    byte[] bitmapData = null;
                    int width = -1, height = -1;
                    try
                    {
                        // If JPEG decoding throws, the same bytes are read again as a BMP; a file
                        // with a .jpg extension that is really a BMP still loads, and a failure in
                        // the BMP reader is not caught here.
                        bitmapData = jpegDecoder.Decode(jpegBytes, PixelFormat.RGBA, Flag.NONE, out width, out height);
                    }
                    catch
                    {
                        UnityEngine.Color32[] uids1;
                        ImageLoader.BMP.BMPLoader loader = new ImageLoader.BMP.BMPLoader();
                        ImageLoader.BMP.BMPImage bmpImg = loader.LoadBMP(dataEntries[si]);
                        uids1 = bmpImg.imageData;
                        width = bmpImg.info.width;
                        height = bmpImg.info.height;

                        //Convertir du Unity color32 vers byte[]
                        bitmapData = new byte[uids1.Length * 4];
                        int i2 = 0;
                        for (int i = 0; i < uids1.Length; i++)
                        {
                            bitmapData[i2] = uids1[i].r;
                            i2 += 1;
                            bitmapData[i2] = uids1[i].g;
                            i2 += 1;
                            bitmapData[i2] = uids1[i].b;
                            i2 += 1;
                            bitmapData[i2] = uids1[i].a;
                            i2 += 1;
                        }
                    }

                    //Nettoyer ce décodeur de jpeg
                    try
                    {
                        if (jpegDecoder != null)
                            jpegDecoder.Dispose();
                    }
                    catch { }

                    if (bitmapData != null && bitmapData.Length > 0 && width > 0 && height > 0)
                    {
                        // Dictionary.Add throws when the key is already present, so two entries
                        // that normalise to the same path stop the whole load.
                        tex_dico.Add(nomsEntries[si], bitmapData);
                        tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                    }
                }
                else if (nom == ".bmp")
                {
                    byte[] jpegBytes = null;
                    UnityEngine.Color32[] uids;
                    ImageLoader.BMP.BMPLoader loader = new ImageLoader.BMP.BMPLoader();
                    ImageLoader.BMP.BMPImage bmpImg = loader.LoadBMP(dataEntries[si]);
                    uids = bmpImg.imageData;
                    int width = bmpImg.info.width;
                    int height = bmpImg.info.height;


                    //Convertir du Unity color32 vers byte[]
                    jpegBytes = new byte[uids.Length * 4];
                    int i2 = 0;
                    for (int i = 0; i < uids.Length; i++)
                    {
                        jpegBytes[i2] = uids[i].r;
                        i2 += 1;
                        jpegBytes[i2] = uids[i].g;
                        i2 += 1;
                        jpegBytes[i2] = uids[i].b;
                        i2 += 1;
                        jpegBytes[i2] = uids[i].a;
                        i2 += 1;
                    }

                    if (jpegBytes != null && jpegBytes.Length > 0 && width > 0 && height > 0)
                    {
                        tex_dico.Add(nomsEntries[si], jpegBytes);
                        tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                    }
                }
                else if (nom == ".png")
                {
                    nomsEntries[si] = nomsEntries[si].Replace('\\', '/').Replace("textures/", "texture/");
                    // Unlike the JPEG branch, the length is not checked first, so an empty entry
                    // name would throw here.
                    if ((nomsEntries[si])[0] == '/')
                        nomsEntries[si] = (nomsEntries[si]).Substring(1);
                    nomsEntries[si] = (nomsEntries[si]).ToLowerInvariant();

                    byte[] jpegBytes = null;
                    int width = -1, height = -1;

                    // Lire le PNG à cet index et chercher ses dimensions + texels individuels
                    ImageLoader.PNG.Png png = ImageLoader.PNG.Png.Open(dataEntries[si]);
                    width = (int)png.Width;
                    height = (int)png.Height;
                    // The width*height*4 buffer is computed in long first, so a bad header cannot
                    // overflow int; for example 30000x30000 needs 3.6e9 bytes and that texture is
                    // skipped.
                    if (width > 0 && height > 0 && (long)width * height * 4 <= int.MaxValue)
                    {
                        jpegBytes = new byte[width * height * 4];
                        int testCompteur36 = 0;
                        // Rows are copied from the last one to the first, so the PNG ends up
                        // bottom row first, the same order as a Unity texture; the BMP path keeps
                        // whatever order the loader gives.
                        for (int y = height - 1; y >= 0; y--)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                ImageLoader.PNG.Pixel pix = png.GetPixel(x, y);
                                jpegBytes[testCompteur36] = pix.R;
                                testCompteur36 += 1;
                                jpegBytes[testCompteur36] = pix.G;
                                testCompteur36 += 1;
                                jpegBytes[testCompteur36] = pix.B;
                                testCompteur36 += 1;
                                jpegBytes[testCompteur36] = pix.A;
                                testCompteur36 += 1;
                            }
                        }
                    }

                    if (jpegBytes != null && jpegBytes.Length > 0 && width > 0 && height > 0)
                    {
                        tex_dico.Add(nomsEntries[si], jpegBytes);
                        tex_wh_dico.Add(nomsEntries[si], new int[] { width, height });
                    }
                }


            }

            else if (ext2.Contains("vca") && nom == ".bak")
            {
                protoData = dataEntries[si];
            }
        }

        // The -1 argument and chargeVC are passed straight through; t gets one texture name per
        // layer, in the same order as poly_couches.
        LoadMeshes(
            protoData, out poly_couches, out poly_tris,
            out poly_uvs, out t, out poly_couleurs,
            out noms_couches, -1, chargeVC);




        //Extraire les textures L, W, H de la liste en paramètre
        tex = new byte[poly_couches.Length][];
        tex_w = new int[poly_couches.Length];
        tex_h = new int[poly_couches.Length];
        for (int couche = 0; couche < poly_couches.Length; couche++)
        {
            // A layer that names no texture keeps null pixels with width and height 0 and keeps
            // its UVs, unlike a layer whose named texture is missing.
            if (string.IsNullOrEmpty(t[couche]) == false)
            {
                if (tex_dico.TryGetValue(t[couche], out byte[] anon) == true)
                {
                    tex[couche] = anon;
                    int[] anon2 = tex_wh_dico[t[couche]];
                    tex_w[couche] = anon2[0];
                    tex_h[couche] = anon2[1];
                }
                else
                {
                    // The message lists every decoded texture key, but it is only built here and
                    // not written anywhere, so the layer degrades without any output.
                    StringBuilder s = new StringBuilder("OSH5_VCA.A() Erreur Couche " + couche + " Texture " + t[couche] +
                        " à l'index " + tex_dico.Count + " manquante. Liste des textures disponibles:\n");
                    foreach (KeyValuePair<string, byte[]> ss in tex_dico)
                    {
                        s.AppendLine("-" + ss.Key);
                    }
                    // A layer whose texture is absent from the package loses its UVs and gets null
                    // pixels with width and height -1, so callers can test for -1 to tell
                    // untextured layers apart.
                    poly_uvs[couche] = new Vector2[] { };
                    tex[couche] = null;
                    tex_w[couche] = -1;
                    tex_h[couche] = -1;
                }
            }
        }

        // nb_octets_forme_lue was set to the input length at the start and is returned unchanged
        // by this method.
        return nb_octets_forme_lue;
    }
}
