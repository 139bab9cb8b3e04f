/*
 * Serializes per-vertex colors and string-keyed Vector3 tables into compact byte blocks and reads
 * them back, using pinned pointers that reinterpret bytes in the machine's own byte order.
 * EncodeColors picks a single-color, shared-alpha or full RGBA layout. It stores 16 bits per
 * channel when _OptimizeOshSize is false and 8 bits when it is true. DecodeColors infers the
 * layout from the block size, the expected vertex count and the caller's m_SIZE_FLOAT. Dictionary
 * entries become length-prefixed records of key bytes plus three floats; with _modifRepereUnity
 * set, writers store (-z, x, y) and readers undo it, so both sides must agree on that flag. The
 * remaining helpers convert between vectors, colors and float arrays, and forward the OBJ export
 * overloads to BuildObjText.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO.Compression;
using System.Diagnostics;
using UnityEngine;
using App.Encoding;

public static partial class MeshCodec
{
  /// <summary>
  /// Returns an empty array for null or empty input; otherwise one scan of the colors selects the
  /// layout. len is the vertex count the decoder will be given, and it decides whether the
  /// single-color form may be used.
  /// </summary>
  private static byte[] EncodeColors(ref Color[] Cols,int len)
  {
    // 16-bit branch. Convert.ToUInt16 rounds to the nearest integer and throws OverflowException
    // when a channel times 65535 falls outside 0 to 65535, so channels are expected in [0, 1].
    if (!_OptimizeOshSize){
    if ((Cols==null)||(Cols.Length==0))return new byte[0];
    Color Col1=Cols[0];
    int i;
    float alpha1=Col1.a;
    bool all_same=true;
    bool all_alpha_same=true;
    // Compares every color with the first. all_same tracks full RGBA equality and all_alpha_same
    // tracks alpha only. The loop stops early once both are false, since neither can become true
    // again.
    for(i=1;i<Cols.Length;i++)
      {
        if (all_same)
          if ((Cols[i].r!=Col1.r)||(Cols[i].g!=Col1.g)||(Cols[i].b!=Col1.b)||(Cols[i].a!=Col1.a)){all_same=false;if (!all_alpha_same) break;}
        if (alpha1!=Cols[i].a){all_alpha_same=false;if (!all_same) break;}
      }
      byte[] res;
      // Write offset for the uniform form; the pointer-based layouts below keep their own cursor.
      int RES_idEcriture=0;
      float f65535=65535f;
      // The single-color form is used only when all colors match and the count equals len, because
      // the decoder rebuilds it by copying one color len times; a uniform array of another length
      // gets a tagged layout instead.
      if ((all_same==false)||(Cols.Length!=len))
      {
        // Shared-alpha layout: tag byte 1, one 16-bit alpha, then 16-bit r, g, b per color.
        // Example: 3 colors give 1 + 2 + 18 = 21 bytes.
        if (all_alpha_same)
        {
          res=new byte[1+2+Cols.Length*3*2];
          unsafe
          {
            fixed (byte* prt = res)
            {
              byte* dest = prt;
              *dest = 1;
              ++dest;
              *(ushort*)dest=Convert.ToUInt16(Col1.a*f65535);
              dest += 2;
              for (int ind = 0; ind < Cols.Length; ++ind)
              {
                 *(ushort*)dest= Convert.ToUInt16(Cols[ind].r*f65535);
                 dest += 2;
                 *(ushort*)dest= Convert.ToUInt16(Cols[ind].g*f65535);
                 dest += 2;
                 *(ushort*)dest= Convert.ToUInt16(Cols[ind].b*f65535);
                 dest += 2;
              }
            }
          }
      }
      else
      {
          // Full layout: tag byte 0 followed by 16-bit r, g, b, a per color; 3 colors give 1 + 24
          // = 25 bytes.
          res=new byte[Cols.Length*4*2+1];
          unsafe
          {
            fixed (byte* prt = res)
            {
              byte* pbts=prt+RES_idEcriture;
              *pbts=0; pbts++;
              for (int ind = 0; ind < Cols.Length; ++ind)
              {
                         *(ushort*)pbts= Convert.ToUInt16(Cols[ind].r*f65535);
                         pbts += 2;
                         *(ushort*)pbts= Convert.ToUInt16(Cols[ind].g*f65535);
                         pbts += 2;
                         *(ushort*)pbts= Convert.ToUInt16(Cols[ind].b*f65535);
                         pbts += 2;
                         *(ushort*)pbts= Convert.ToUInt16(Cols[ind].a*f65535);
                         pbts += 2;
              }
            }
          }
      }
    }
    else
    {
      // Uniform form has no tag byte, only the four 16-bit channels of the first color, 8 bytes in
      // all; the decoder recognises it purely by that size.
      res=new byte[8];
      // Channels land at offsets 0, 2, 4 and 6, advanced by RES_idEcriture.
      Uint16ToByteArray_fast(Convert.ToUInt16(Col1.r*f65535),ref res,RES_idEcriture);
      RES_idEcriture+=2;
      Uint16ToByteArray_fast(Convert.ToUInt16(Col1.g*f65535),ref res,RES_idEcriture);
      RES_idEcriture+=2;
      Uint16ToByteArray_fast(Convert.ToUInt16(Col1.b*f65535),ref res,RES_idEcriture);
      RES_idEcriture+=2;
      Uint16ToByteArray_fast(Convert.ToUInt16(Col1.a*f65535),ref res,RES_idEcriture);
      RES_idEcriture+=2;
    }
    return res;
    }
    
    // 8-bit branch, taken when _OptimizeOshSize is set: the same three layouts as above with one
    // byte per channel.
    if ((Cols==null)||(Cols.Length==0))return new byte[0];
    {
    Color Col1=Cols[0];
    int i;
    float alpha1=Col1.a;
    bool all_same=true;
    bool all_alpha_same=true;
    for(i=1;i<Cols.Length;i++)
      {
        if (all_same)
          if ((Cols[i].r!=Col1.r)||(Cols[i].g!=Col1.g)||(Cols[i].b!=Col1.b)||(Cols[i].a!=Col1.a)){all_same=false;if (!all_alpha_same) break;}
        if (alpha1!=Cols[i].a){all_alpha_same=false;if (!all_same) break;}
      }
      byte[] res;
      int RES_idEcriture=0;
      if ((all_same==false)||(Cols.Length!=len))
      {
        if (all_alpha_same)
        {
          // Shared-alpha 8-bit layout: tag 1, one alpha byte, then r, g, b bytes; 3 colors give 1
          // + 1 + 9 = 11 bytes.
          res=new byte[1+1+Cols.Length*3];
          unsafe
          {
            fixed (byte* prt = res)
            {
              byte* dest = prt;
              *dest = 1;
              ++dest;
              *dest=(byte)(Col1.a*255.0f+0.5f);
              ++dest;
              for (int ind = 0; ind < Cols.Length; ++ind)
              {
                 *dest = (byte)(Cols[ind].r*255.0f+0.5f);
                 ++dest;
                 *dest = (byte)(Cols[ind].g*255.0f+0.5f);
                 ++dest;
                 *dest = (byte)(Cols[ind].b*255.0f+0.5f);
                 ++dest;
              }
            }
          }
      }
      else
      {
          // Full 8-bit layout: tag 0 then four bytes per color, so 3 colors take 13 bytes.
          res=new byte[Cols.Length*4+1];
          unsafe
          {
            fixed (byte* prt = res)
            {
              byte* pbts=prt+RES_idEcriture;
              *pbts=0; pbts++;
              for (int ind = 0; ind < Cols.Length; ++ind)
              {
                         *pbts=(byte)(Cols[ind].r*255.0f+0.5f);
                         pbts++;
                         *pbts=(byte)(Cols[ind].g*255.0f+0.5f);
                         pbts++;
                         *pbts=(byte)(Cols[ind].b*255.0f+0.5f);
                         pbts++;
                         *pbts=(byte)(Cols[ind].a*255.0f+0.5f);
                         pbts++;
              }
            }
          }
      }
    }
    else
    {
      // Untagged 4-byte uniform color; the decoder tells it apart only by sizeBuff being 4.
      res=new byte[4];
      unsafe
          {
            fixed (byte* prt = res)
            {
              *prt=(byte)(Col1.r*255.0f+0.5f);
              *(prt+1)=(byte)(Col1.g*255.0f+0.5f);
              byte* ptr=prt+2;
              *ptr=(byte)(Col1.b*255.0f+0.5f);
              *(ptr+1)=(byte)(Col1.a*255.0f+0.5f);
            }
          }
    }
    return res;
    }
  }
    
    
  /// <summary>
  /// Reads sizeBuff bytes at index back into colors, choosing the layout from the block size, the
  /// expected vertex count len and m_SIZE_FLOAT; on return index points past what was consumed. The
  /// multipliers 1.5259022E-05 and 0.003921569 are 1/65535 and 1/255, turning stored integers back
  /// into [0, 1] channels.
  /// </summary>
  private static Color[] DecodeColors(ref byte[] buffer, ref int index,int sizeBuff,int len,int m_SIZE_FLOAT)
        {
          const int mul_size=2;
          Color[] ColsF;
          // Rejects a start outside buffer and a block running past its end before any pointer is
          // taken; a null buffer throws NullReferenceException at buffer.Length.
          if (index < 0 || index > buffer.Length)
            throw new ArgumentOutOfRangeException("index");
          if (sizeBuff < 0 || sizeBuff > buffer.Length - index)
            throw new ArgumentOutOfRangeException("sizeBuff");
          unsafe
          {
            fixed (byte* prt = buffer)
              {
              byte* source = prt+index;
              // An 8-byte block with len other than 1 is the 16-bit uniform form: one color is
              // read and copied into all len slots.
              if ((sizeBuff==mul_size*4)&&(len!=1))
              {//color directe unique pour TT les sommets
              float f65535=1.5259022E-05f;
              ColsF = new Color[len];
                ColsF[0].r = f65535*(*(ushort*)source);source+=mul_size;
                ColsF[0].g = f65535*(*(ushort*)source);source+=mul_size;
                ColsF[0].b = f65535*(*(ushort*)source);source+=mul_size;
                ColsF[0].a = f65535*(*(ushort*)source);source+=mul_size;
                for(int i=1;i<ColsF.Length;i++)ColsF[i]=ColsF[0];
                // index ends 8 bytes after where it started.
                index=(int)(source-prt);
              }
              else
              if ((sizeBuff==4)&&(len!=1))
              {//color directe unique pour TT les sommets
                ColsF = new Color[len];
              float f255=0.003921569f;
                ColsF[0].r = f255*(*source);source++;
                ColsF[0].g = f255*(*source);source++;
                ColsF[0].b = f255*(*source);source++;
                ColsF[0].a = f255*(*source);source++;
                for(int i=1;i<ColsF.Length;i++)ColsF[i]=ColsF[0];
                index=(int)(source-prt);
              }
              else
              if (m_SIZE_FLOAT>=6)
              {
                int m_SIZE_FLOAT1=sizeBuff-1;
                if (m_SIZE_FLOAT1>0)
                {
                  byte one_alpha=*source;source+=1;
                  // A nonzero tag means the shared-alpha layout; the remaining size compared with
                  // len decides its channel width.
                  if (one_alpha!=0)
                  {
                    // 8-bit shared alpha: one alpha byte plus 3 bytes per vertex after the tag.
                    // Example: len 3 gives sizeBuff 11 and m_SIZE_FLOAT1 10 = 3·3 + 1; after the
                    // alpha byte, 9 / 3 = 3 colors.
                    if (m_SIZE_FLOAT1==3*len+1)
                    {
                      float f255=0.003921569f;
                      float alpha_one=f255*(*source);source+=1;m_SIZE_FLOAT1--;
                      // m_SIZE_FLOAT1 was just reduced by the alpha byte, leaving 3 bytes per
                      // color.
                      ColsF = new Color[m_SIZE_FLOAT1/3];
                      unsafe
                        {
                          fixed (Color* tCol = ColsF)
                          {
                            Color* ptr = tCol+ColsF.Length;
                            for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                            {
                              (*ptrc).r = f255*(*source);source+=1;
                              (*ptrc).g = f255*(*source);source+=1;
                              (*ptrc).b = f255*(*source);source+=1;
                              (*ptrc).a = alpha_one;
                            }
                          }
                        }
                        index=(int)(source-prt);
                    }
                    else
                    if (m_SIZE_FLOAT1==6*len+1)
                    {
                      float f65535=1.5259022E-05f;
                      float alpha_one=f65535*(*(ushort*)source);source+=mul_size;m_SIZE_FLOAT1-=mul_size;
                      ColsF = new Color[m_SIZE_FLOAT1/(mul_size*3)];
                      unsafe
                        {
                          fixed (Color* tCol = ColsF)
                          {
                            Color* ptr = tCol+ColsF.Length;
                            for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                            {
                              (*ptrc).r = f65535*(*(ushort*)source);source+=mul_size;
                              (*ptrc).g = f65535*(*(ushort*)source);source+=mul_size;
                              (*ptrc).b = f65535*(*(ushort*)source);source+=mul_size;
                              (*ptrc).a = alpha_one;
                            }
                          }
                        }
                        index=(int)(source-prt);
                    }
                    else
                    {
                      // Fallback for other shared-alpha sizes, read as 16-bit. Example: 3 colors
                      // from the 16-bit encoder give sizeBuff 21, m_SIZE_FLOAT1 20, minus 2 for
                      // alpha = 18, and 18 / 6 = 3 colors. index_fin keeps the block end so index
                      // lands there even when leftover bytes did not form a whole color.
                      int index_fin=index+sizeBuff;
                      // Needs at least the two alpha bytes after the tag.
                      if (m_SIZE_FLOAT1 < mul_size)
                        throw new ArgumentOutOfRangeException("sizeBuff");
                      m_SIZE_FLOAT1-=mul_size;
                      int nb=m_SIZE_FLOAT1/(mul_size*3);
                      float f65535=1.5259022E-05f;
                      float alpha_one=f65535*(*(ushort*)source);source+=mul_size;
                      ColsF = new Color[nb];
                      unsafe
                      {
                        fixed (Color* tCol = ColsF)
                        {
                          Color* ptr = tCol+ColsF.Length;
                          for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                          {
                            (*ptrc).r = f65535*(*(ushort*)source);source+=mul_size;
                            (*ptrc).g = f65535*(*(ushort*)source);source+=mul_size;
                            (*ptrc).b = f65535*(*(ushort*)source);source+=mul_size;
                            (*ptrc).a = alpha_one;
                          }
                        }
                      }
                      index=(int)(source-prt);
                      // Replaces the computed position with the block end, skipping any trailing
                      // bytes.
                      index=index_fin;
                    }
                  }
                  else
                  if (m_SIZE_FLOAT1!=4*len)
                  {
                      float f65535=1.5259022E-05f;
                    ColsF = new Color[m_SIZE_FLOAT1/(mul_size*4)];
                    fixed (Color* tCol = ColsF)
                    {
                      Color* ptr = tCol+ColsF.Length;
                      for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                      {
                        (*ptrc).r = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).g = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).b = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).a = f65535*(*(ushort*)source);source+=mul_size;
                      }
                    }
                    index=(int)(source-prt);
                  }
                  else
                  {
                    // Exactly 4 bytes per vertex is read as 8-bit RGBA: 3 colors give
                    // m_SIZE_FLOAT1 12 = 4·3, hence 3 colors.
                    float f255=0.003921569f;
                    ColsF = new Color[m_SIZE_FLOAT1/4];
                    fixed (Color* tCol = ColsF)
                    {
                      Color* ptr = tCol+ColsF.Length;
                      for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                      {
                        (*ptrc).r = f255*(*source);source++;
                        (*ptrc).g = f255*(*source);source++;
                        (*ptrc).b = f255*(*source);source++;
                        (*ptrc).a = f255*(*source);source++;
                      }
                    }
                    index=(int)(source-prt);
                  }
                }
                else
                {
                  // A block of one byte or less decodes to no colors and leaves index where it
                  // was.
                  ColsF=new Color[0];
                }
              }
              else
              {
                    // Below m_SIZE_FLOAT 6 there is no tag byte: the block is plain 16-bit RGBA,
                    // sizeBuff / 8 colors, and any remainder is not consumed.
                    float f65535=1.5259022E-05f;
                    ColsF = new Color[sizeBuff/(mul_size*4)];
                    fixed (Color* tCol = ColsF)
                    {
                      Color* ptr = tCol+ColsF.Length;
                      for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                      {
                        (*ptrc).r = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).g = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).b = f65535*(*(ushort*)source);source+=mul_size;
                        (*ptrc).a = f65535*(*(ushort*)source);source+=mul_size;
                      }
                    }
                index=(int)(source-prt);
              }

              }
            }
          return ColsF;
        }

  /// <summary>
  /// Timed variant of the 16-bit paths of DecodeColors that logs elapsed milliseconds and ticks
  /// through Unity's Debug.Log. It has no 8-bit forms: a nonzero tag always means a 16-bit alpha
  /// then (m_SIZE_FLOAT1 − 2) / 6 colors, and a zero tag always means 16-bit RGBA.
  /// </summary>
  private static Color[] DecodeColorsWithLog(ref byte[] buffer, ref int index,int sizeBuff,int len,int m_SIZE_FLOAT)
        {
          Stopwatch chrono = new Stopwatch();
          chrono.Start();
          const int mul_size=2;
          if (index < 0 || index > buffer.Length)
            throw new ArgumentOutOfRangeException("index");
          if (sizeBuff < 0 || sizeBuff > buffer.Length - index)
            throw new ArgumentOutOfRangeException("sizeBuff");
          Color[] ColsF;
          float f65535=1.5259022E-05f; // 1.0f / 65535.0f;
          // Same 8-byte uniform rule as DecodeColors: one color copied into all len entries, index
          // advanced by 8.
          if ((sizeBuff==mul_size*4)&&(len!=1))
          {//color directe unique pour TT les sommets
            ColsF=new Color[len];
            ColsF[0].r=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
            index+=mul_size;
            ColsF[0].g=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
            index+=mul_size;
            ColsF[0].b=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
            index+=mul_size;
            ColsF[0].a=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
            index+=mul_size;

            for(int i=1;i<ColsF.Length;i++)ColsF[i]=ColsF[0];
          }
          else
          if (m_SIZE_FLOAT>=6)
          {
            int m_SIZE_FLOAT1=sizeBuff-1;
            if (m_SIZE_FLOAT1>0)
            {
              // Any nonzero tag byte counts as the shared-alpha layout.
              bool one_alpha=ByteArrayToBool_fast(buffer,index);
              index+=1;
              if (one_alpha)
              {
                // Requires room for the 2-byte alpha before reading it.
                if (m_SIZE_FLOAT1 < mul_size)
                  throw new ArgumentOutOfRangeException("sizeBuff");
                float alpha_one=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));index+=mul_size;
                  m_SIZE_FLOAT1-=mul_size;
                  ColsF = new Color[m_SIZE_FLOAT1/(mul_size*3)];
                unsafe
                {
                  fixed (byte* prt = buffer)
                  {
                    // The pointer starts at index, which the helper reads above have already moved
                    // past the tag and alpha.
                    byte* source = prt+index;
                    fixed (Color* tCol = ColsF)
                    {
                      Color* ptr = tCol+ColsF.Length;
                      for(Color* ptrc = tCol ; ptrc < ptr; ptrc++ )
                      {
                        (*ptrc).r = f65535*Convert.ToSingle(*(ushort*)source);source+=mul_size;
                        (*ptrc).g = f65535*Convert.ToSingle(*(ushort*)source);source+=mul_size;
                        (*ptrc).b = f65535*Convert.ToSingle(*(ushort*)source);source+=mul_size;
                        (*ptrc).a = alpha_one;
                      }
                    }
                    index=(int)(source-prt);
                  }
                }
              }
              else
              {
                // Tag 0: full 16-bit RGBA, 8 bytes per color, with any remainder left unread.
                ColsF = new Color[m_SIZE_FLOAT1/(mul_size*4)];
                  for(int i=0;i<ColsF.Length;i++)
                  {
                    ColsF[i].r=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].g=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].b=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].a=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                  }
              }
            }
            else
            {
              ColsF=new Color[0];
            }
          }
          else
          {
            // Untagged mode, read the same way as in DecodeColors.
            ColsF = new Color[sizeBuff/(mul_size*4)];
          for(int i=0;i<ColsF.Length;i++)
          {
            ColsF[i].r=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].g=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].b=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
                    ColsF[i].a=f65535*Convert.ToSingle(ByteArrayToUint16_fast(buffer,index));
                    index+=mul_size;
          }
          }
          // The logged time covers everything since the Stopwatch started, validation included.
          UnityEngine.Debug.Log(EncodedStringTable.CP() + chrono.ElapsedMilliseconds.ToString() + EncodedStringTable.CO() + chrono.ElapsedTicks.ToString() + EncodedStringTable.Cp());
          return ColsF;
        }

    
    /// <summary>
    /// Serializes each entry as a 4-byte length followed by that many bytes: the key encoded with
    /// TextEncoding, then three floats. The length counts key bytes plus 12, so a key encoding to 3
    /// bytes gives length 15 and a 19-byte record. Null input yields an empty array.
    /// </summary>
    private static byte[] EncodeVector3Dictionary(ref Dictionary<string, Vector3> dico)
    {
        if (null == dico)
            return new byte[0];
        List<byte> new_buff=new List<byte>();
        int len;
        // Scratch buffer reused across entries and grown when a key needs more room.
        byte[] localTempBuff = new byte[64];
        // With _modifRepereUnity set the floats are stored as (-z, x, y), the order
        // ReadNamedVector3Unity undoes.
        if (_modifRepereUnity){
           foreach (KeyValuePair<string, Vector3> element in dico)
            {
              // Grows to twice the key's character count before encoding.
              if (element.Key.Length > localTempBuff.Length)
                Array.Resize(ref localTempBuff, element.Key.Length * 2);
              int len_parametre1 = TextEncoding.GetBytes(element.Key, 0, element.Key.Length, localTempBuff, 0);
              len = len_parametre1 + 12;
              // Makes sure the 12 float bytes fit after the key bytes before the pointer writes.
              if (localTempBuff.Length < len)
                Array.Resize(ref localTempBuff, len);
              new_buff.AddRange(Int32ToByteArray_fast(len));
              unsafe
                {
                  fixed (byte* prt = localTempBuff)
                  {
                    *(float*) (prt + len_parametre1) = -(element.Value.z);
                    len_parametre1 += 4;
                    *(float*) (prt + len_parametre1) = element.Value.x;
                    len_parametre1 += 4;
                    *(float*) (prt + len_parametre1) = element.Value.y;
                    len_parametre1 += 4;
                    
                    // Copies only the first len bytes of the scratch buffer, so bytes left from a
                    // longer earlier key are not included.
                    for (int i = 0; i < len; i++)
                    {
                      new_buff.Add(*(prt+i));
                    }
                  }
                }
            }
            localTempBuff = null;
            return new_buff.ToArray();
        }
        // Plain mode stores x, y, z through EncodeNamedVector3, which returns the record body
        // without its length prefix.
        foreach (KeyValuePair<string, Vector3> element in dico)
        {
            byte[] tempBuff = EncodeNamedVector3(element.Key, element.Value, ref localTempBuff);
            len = tempBuff.Length;
            new_buff.AddRange(Int32ToByteArray_fast(len));
            new_buff.AddRange(tempBuff);
        }
        localTempBuff = null;
        return new_buff.ToArray();
    }

    /// <summary>
    /// Reads records written by EncodeVector3Dictionary from position up to position + len, clamped
    /// to the buffer end. A truncated prefix or a record running past that end stops reading, with
    /// position set to the end. Duplicate keys keep the last value.
    /// </summary>
    private static Dictionary<string, Vector3> DecodeVector3Dictionary(
        ref byte[] buffer,
        ref int position,
        int len)
    {
        Dictionary<string, Vector3> Dico = new Dictionary<string, Vector3>();
        if (position < 0)
            throw new ArgumentOutOfRangeException("position");
        // max marks where this block ends; clamping keeps reads inside buffer when len overstates
        // it.
        int max = position + len;
        if (max > buffer.Length)
            max = buffer.Length;
            
      if (_modifRepereUnity){
      int len_store;
        while (position < max)
        {
            // Fewer than 4 bytes left cannot hold a length prefix. Example: max 20 and position 17
            // gives 17 > 16, so reading stops.
            if (position > max - 4)
            {
                position = max;
                break;
            }
            len_store = ByteArrayToInt32_fast(buffer, position);
            position += 4;
            // A record claiming more bytes than remain is dropped along with the rest of the
            // block.
            if (position + len_store > max)
            {
                position = max;
                break;
            }
            // Unity mode reverses the (-z, x, y) storage order.
            ReadNamedVector3Unity(ref Dico, ref buffer, ref position, len_store);
        }
        }
        else
        {
        while (position < max)
        {
            if (position > max - 4)
            {
                position = max;
                break;
            }
            // The len parameter is reused here for each record's length; max was already derived
            // from it.
            len = ByteArrayToInt32_fast(buffer, position);
            position += 4;
            if (position + len > max)
            {
                position = max;
                break;
            }
            ReadNamedVector3(ref Dico, ref buffer, ref position, len);
        }
        }
        return Dico;
    }
    //---------------------------
    public static float ByteArrayToSingle_fast(byte[] buffer, int index)
        {
            // Each read helper below reinterprets the bytes at index through a pinned pointer in
            // the machine's byte order. The caller must keep the whole value inside buffer, since
            // pointer reads are not range-checked.
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(float*)(prt + index);
                }
            }
        }
    /// <summary>
    /// Two bytes as an unsigned 16-bit value; every 16-bit color channel goes through this.
    /// </summary>
    public static UInt16 ByteArrayToUint16_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(UInt16*)(prt + index);
                }
            }
        }
    public static Int16 ByteArrayToInt16_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(Int16*)(prt + index);
                }
            }
        }
    public static Int32 ByteArrayToInt32_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(Int32*)(prt + index);
                }
            }
        }
    /// <summary>
    /// Any nonzero byte reads as true, matching how color tags are tested.
    /// </summary>
    public static bool ByteArrayToBool_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(prt + index) !=0;
                }
            }
        }
    public static UInt32 ByteArrayToUInt32_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(UInt32*)(prt + index);
                }
            }
        }
    public static Int64 ByteArrayToInt64_fast(byte[] buffer, int index)
        {
            unsafe
            {
                fixed (byte* prt = buffer)
                {
                    return *(Int64*)(prt + index);
                }
            }
        }

    //---------------------
    public static void SingleToByteArray_fast(float value, ref byte[] RES, int idEcriture)
        {
            // Each write helper below stores value at idEcriture in RES in machine byte order. RES
            // is never resized, so it must already extend past idEcriture plus the value's size.
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(float*)(prt + idEcriture) = value;
                }
            }
        }
    /// <summary>
    /// A bool occupies one byte here.
    /// </summary>
    public static void BoolToByteArray_fast(bool value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(bool*)(prt + idEcriture) = value;
                }
            }
        }
    public static void Int32ToByteArray_fast(Int32 value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(Int32*)(prt + idEcriture) = value;
                }
            }
        }
    public static void DoubleToByteArray_fast(double value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(double*)(prt + idEcriture) = value;
                }
            }
        }
    public static void Int64ToByteArray_fast(Int64 value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(Int64*)(prt + idEcriture) = value;
                }
            }
        }
    public static void Int16ToByteArray_fast(Int16 value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(Int16*)(prt + idEcriture) = value;
                }
            }
        }
    /// <summary>
    /// EncodeColors uses this for the four channels of its 16-bit uniform form.
    /// </summary>
    public static void Uint16ToByteArray_fast(UInt16 value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(UInt16*)(prt + idEcriture) = value;
                }
            }
        }
    /// <summary>
    /// Stored through an Int32 pointer; the cast keeps the same 32 bits, so ByteArrayToUInt32_fast
    /// gives the original value back.
    /// </summary>
    public static void Uint32ToByteArray_fast(UInt32 value, ref byte[] RES, int idEcriture)
        {
            unsafe
            {
                fixed (byte* prt = RES)
                {
                    *(Int32*)(prt + idEcriture) = (Int32)value;
                }
            }
        }

    //-------------------------------------------
    private static float[] Vector3ToFloats(Vector3 vec)
    {
        // Non-ref overload; Vector3 is a struct, so the ref version works on this local copy.
        return Vector3ToFloats(ref vec);
    }
    private static float[] Vector3ToFloats(ref Vector3 vec)
    {
        // Returns a new array [x, y, z] on each call.
        float[] table = new float[3];
        table[0] = vec.x;
        table[1] = vec.y;
        table[2] = vec.z;
        return table;
    }
    private static Vector3 FloatsToVector3(ref float[] table)
    {
        // Takes the first three elements: a shorter array throws IndexOutOfRangeException, and
        // extra entries are ignored.
        Vector3 vec;
        vec.x = table[0];
        vec.y = table[1];
        vec.z = table[2];
        return vec;
    }
    private static Vector3 FloatsToVector3(float[] table)
    {
        return FloatsToVector3(ref table);
    }
    private static Vector3[] FloatArraysToVector3s(ref float[][] table)
    {
        Vector3[] vec = new Vector3[table.Length];
        for (int i = 0; i < table.Length; i++)
        {
            vec[i] = FloatsToVector3(ref table[i]);
        }
        return vec;
    }
    private static Vector3[] FloatArraysToVector3s(float[][] table)
    {
        return FloatArraysToVector3s(ref table);
    }
    /// <summary>
    /// Converts each three-float entry of the list into a Vector3, keeping list order.
    /// </summary>
    private static Vector3[] EncodePositionList(ref List<float[]> table)
    {
        Vector3[] vec = new Vector3[table.Count];
        for (int i = 0; i < table.Count; i++)
        {
            vec[i] = FloatsToVector3(table[i]);
        }
        return vec;
    }
    private static Vector3[] FloatListToVector3s(List<float[]> table)
    {
        return EncodePositionList(ref table);
    }

    /// <summary>
    /// Copies each entry into a new dictionary, with the vector as a new float[3]; null input
    /// returns null rather than an empty dictionary.
    /// </summary>
    private static Dictionary<string, float[]> Vector3DictionaryToFloats(
        ref Dictionary<string, Vector3> dico)
    {
        if (null == dico)
            return null;
        Dictionary<string, float[]> Dico = new Dictionary<string, float[]>(dico.Count);
        foreach (KeyValuePair<string, Vector3> element in dico)
        {
            Dico[element.Key] = Vector3ToFloats(element.Value);
        }
        return Dico;
    }
    /// <summary>
    /// Overload taking float arrays: builds Vector3 values from the first three floats of each
    /// entry; null gives null.
    /// </summary>
    private static Dictionary<string, Vector3> EncodeVector3Dictionary(
        ref Dictionary<string, float[]> dico)
    {
        if (null == dico)
            return null;
        Dictionary<string, Vector3> Dico = new Dictionary<string, Vector3>(dico.Count);
        foreach (KeyValuePair<string, float[]> element in dico)
        {
            Dico[element.Key] = FloatsToVector3(element.Value);
        }
        return Dico;
    }
    private static float[][] Vector3sToFloatArrays(Vector3[] vec)
    {
        float[][] table = new float[vec.Length][];
        for (int i = 0; i < vec.Length; i++)
        {
            table[i] = Vector3ToFloats(ref vec[i]);
        }
        return table;
    }
    private static float[] ColorToFloats(Color color)
    {
        return ColorToFloats(ref color);
    }
    private static float[] ColorToFloats(ref Color color)
    {
        // Channel order is r, g, b, a, matching FloatsToColor.
        return new float[] { color.r, color.g, color.b, color.a };
    }
    private static Color FloatsToColor(ref float[] table)
    {
        // Needs at least four elements, read as r, g, b, a.
        Color color;
        color.r = table[0];
        color.g = table[1];
        color.b = table[2];
        color.a = table[3];
        return color;
    }
    private static Color FloatsToColor(float[] table)
    {
        return FloatsToColor(ref table);
    }
    private static Color[] FloatArraysToColors(ref float[][] table)
    {
        Color[] color = new Color[table.Length];
        for (int i = 0; i < table.Length; i++)
        {
            color[i] = FloatsToColor(ref table[i]);
        }
        return color;
    }
    private static Color[] FloatArraysToColors(float[][] table)
    {
        return FloatArraysToColors(ref table);
    }
    private static float[][] ColorsToFloatArrays(ref Color[] color)
    {
        float[][] table = new float[color.Length][];
        for (int i = 0; i < color.Length; i++)
        {
            // Each color becomes its own new four-float array.
            table[i] = new float[] { color[i].r, color[i].g, color[i].b, color[i].a };
        }
        return table;
    }
    //--------- Nouvelles function
    //COnvert node to vector3
    private static Vector3 ReadVector3(ref int position, ref byte[] buffer)
    {
        // Reads three consecutive floats and advances position by 12.
        Vector3 vec;
        vec.x = ByteArrayToSingle_fast(buffer, position);
        position += 4;
        vec.y = ByteArrayToSingle_fast(buffer, position);
        position += 4;
        vec.z = ByteArrayToSingle_fast(buffer, position);
        position += 4;
        return vec;
    }
    //Conver node to vector2
    private static Vector2 ReadVector2(ref int position, ref byte[] buffer)
    {
        // Two floats; position advances by 8.
        Vector2 vec;
        vec.x = ByteArrayToSingle_fast(buffer, position);
        position += 4;
        vec.y = ByteArrayToSingle_fast(buffer, position);
        position += 4;

        return vec;
    }

    /// <summary>
    /// Inverse of WriteVector3Unity: stored values are (-z, x, y), so bytes holding -3, 1, 2 give
    /// (1, 2, 3). position ends 12 bytes further on.
    /// </summary>
    private static Vector3 ReadVector3Unity(ref int position, ref byte[] buffer)
    {
        Vector3 vec;
        unsafe
        {
            fixed (byte* prt = buffer)
            {
                byte* source = prt + position;

                vec.z = -(*((float*)source));
                source += 4;
                vec.x = *((float*)source);
                source += 4;
                vec.y = *((float*)source);
                source += 4;

                position = (int)(source - prt);
            }
        }

        return vec;
    }

    //Converti Vector3 en byte[] a partir de position
    private static void WriteVector3(
        ref byte[] RES,
        ref Vector3 vec,
        ref int position)
    {
        // Writes x, y, z as 12 bytes at position and advances it; RES must already have room.
        unsafe
        {
            fixed (byte* prt = RES)
            {
                *(float*) (prt + position) = vec.x;
                position += 4;
                *(float*) (prt + position) = vec.y;
                position += 4;
                *(float*) (prt + position) = vec.z;
                position += 4;
            }
        }
    }

    private static void WriteVector2(
        ref byte[] RES,
        ref Vector2 vec,
        ref int position)
    {
        // Same as WriteVector3 without z: 8 bytes written, position advanced by 8.
        SingleToByteArray_fast(vec.x, ref RES, position);
        position += 4;
        SingleToByteArray_fast(vec.y, ref RES, position);
        position += 4;
    }

    private static void WriteVector3(
        ref byte[] RES,
        Vector3 vec,
        ref int position)
    {
        WriteVector3(ref RES, ref vec, ref position);
    }

    private static void WriteVector3Unity(
        ref byte[] RES,
        ref Vector3 vec,
        ref int position)
    {
        // Stores (-z, x, y): vector (1, 2, 3) becomes -3, 1, 2, which ReadVector3Unity turns back
        // into (1, 2, 3).
        unsafe
        {
            fixed (byte* prt = RES)
            {
                *(float*) (prt + position) = -(vec.z);
                position += 4;
                *(float*) (prt + position) = vec.x;
                position += 4;
                *(float*) (prt + position) = vec.y;
                position += 4;

            }
        }
    }


    private static void WriteVector3Unity(
        ref byte[] RES,
        Vector3 vec,
        ref int position)
    {
        WriteVector3Unity(ref RES, ref vec, ref position);
    }


    //--Conversion des dico---------------
    //conversion dico  en byte[]
    private static byte[] EncodeNamedVector3(string str, Vector3 value, ref byte[] localTempBuff)
    {
        // Builds a record body of key bytes followed by 12 float bytes, without the length prefix.
        // The scratch buffer grows to twice the key's character count when shorter than that
        // count.
        if (str.Length > localTempBuff.Length)
            Array.Resize(ref localTempBuff, str.Length * 2);
        int len_parametre1 = TextEncoding.GetBytes(str, 0, str.Length, localTempBuff, 0);
        // Sized exactly for the key bytes plus three floats; WriteVector3 starts writing right
        // after the key.
        byte[] tempBuff = new byte[len_parametre1 + 12];
        Array.Copy(localTempBuff, 0, tempBuff, 0, len_parametre1);
        WriteVector3(ref tempBuff, ref value, ref len_parametre1);
        return tempBuff;
    }

    /// <summary>
    /// Same as EncodeNamedVector3 but with the floats in (-z, x, y) order.
    /// </summary>
    private static byte[] EncodeNamedVector3Unity(string str, Vector3 value, ref byte[] localTempBuff)
    {
        if (str.Length > localTempBuff.Length)
            Array.Resize(ref localTempBuff, str.Length * 2);
        int len_parametre1 = TextEncoding.GetBytes(str, 0, str.Length, localTempBuff, 0);
        byte[] tempBuff = new byte[len_parametre1 + 12];
        Array.Copy(localTempBuff, 0, tempBuff, 0, len_parametre1);
        WriteVector3Unity(ref tempBuff, ref value, ref len_parametre1);
        return tempBuff;
    }

    //COnvert Bytes_to Dico
    private static void ReadNamedVector3(ref Dictionary<string, Vector3> referDico,
        ref byte[] buffer, ref int position, int len)
    {
        // len covers the key bytes plus 12 float bytes, so the key length is len − 12: a record of
        // length 15 holds a 3-byte key.
        int decalage = len - 12;
        string strTemp = TextEncoding.GetString(buffer, position, decalage);
        position += decalage;
        // Indexer assignment means a repeated key overwrites the earlier value instead of
        // throwing.
        referDico[strTemp] = ReadVector3(ref position, ref buffer);
    }

    private static void ReadNamedVector3Unity(ref Dictionary<string, Vector3> referDico,
        ref byte[] buffer, ref int position, int len)
    {
        int decalage = len - 12;
        string strTemp = TextEncoding.GetString(buffer, position, decalage);
        position += decalage;
        // The vector is read in the remapped order, then stored under the key the same way, so the
        // last duplicate wins.
        referDico[strTemp] = ReadVector3Unity(ref position, ref buffer);
    }
    //--------EXport OBJ---------

    public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in)
    {
        // Passes null for both colors and UVs.
        return BuildObjText(vertices_in, triangles_in, null, null);
    }

    /// <summary>
    /// This overload and the UV one differ only in the third parameter's type, so a bare null there
    /// is ambiguous at compile time and needs a cast.
    /// </summary>
    public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in, Color[] couleurs_in)
    {
        return BuildObjText(vertices_in, triangles_in, couleurs_in, null);
    }

    public static string exportOBJ_content(Vector3[] vertices_in, int[] triangles_in, Vector2[] Uvs_in)
    {
        // Passes null for the colors and forwards the UVs.
        return BuildObjText(vertices_in, triangles_in, null, Uvs_in);
    }
}
