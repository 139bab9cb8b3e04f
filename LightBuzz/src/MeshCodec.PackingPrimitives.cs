/*
 * Converts mesh data (vector arrays, triangle indices, vertex colours, named points and instance
 * transforms) to compact byte arrays and back, and prepares sections for storage. Vector floats
 * are stored in byte planes, and triangle indices are stored as zigzag varint deltas. Most
 * encoders here have a matching decoder that checks lengths and throws InvalidDataException on
 * mismatch; the instance decoder returns false instead. The static _modifRepereUnity flag is read
 * once per call and switches both a coordinate remap and triangle winding reversal, so an encoder
 * and its decoder must run under the same setting. Sections are built with CreateEncodedSection
 * and then passed once through EncodeSections, which computes a CRC, may deflate the payload and
 * drops the raw payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using System.Threading.Tasks;
using App.Encoding;


public static partial class MeshCodec
{
	// Transforme la colonne d'indice j (j dans [0..m-1]) d'un tableau de octets de taille struct [n,m] (n=nombre de composantes) 
	// en le vecteur de 'float' correspondant. 
	static unsafe void FillFloatsFromBytes(byte* xa, int m, int j, float* p, int size_struct)
	{
		// Reads element j from a byte-planar buffer where byte b of component k sits at
		// (4k+b)*m+j, so the buffer holds 4*size_struct planes of m bytes each. Example with m=10,
		// j=2, k=1, b=3: index (4+3)*10+2=72. The four bytes are copied into the float's memory
		// unchanged, so the float is rebuilt in native byte order. p must have room for
		// size_struct floats.
		for (int k=0; k<size_struct; k++) 
		{
			byte* buf_float=(byte*)(p+k);
			int l=4*k;
			buf_float[0]=xa[l*m+j];
			buf_float[1]=xa[(l+1)*m+j];
			buf_float[2]=xa[(l+2)*m+j];
			buf_float[3]=xa[(l+3)*m+j];
		}	
	}
	
	// From Google protobuf (https://developers.google.com/protocol-buffers/docs/encoding)
	// Note: Unsigned int
	static uint ZigZagEncode(int x) 
	{	
		// Maps signed deltas to unsigned values so that small magnitudes stay small. x<<1 doubles
		// the value, and x>>31 is an arithmetic shift that gives 0 or all ones, which flips the
		// bits of negatives. Examples: 0→0, -1→1, 1→2, -2→3.
		return (uint)((x<<1)^(x>>31));
	}
	
	static int ZigZagDecode(uint x) 
	{
		// Inverse of ZigZagEncode: x>>1 restores the magnitude, and -(x&1) is all ones for odd
		// inputs, which flips the bits back. Example: 3 gives 1 ^ -1 = -2.
		return (int)(x>>1)^(-(int)(x&1));
	}
	
	static unsafe byte* WriteVarint(byte* dataArray, uint x)
	{
		// Writes 7 bits per byte, lowest bits first, with the high bit set on every byte except
		// the last, so a uint takes at most 5 bytes. Example: 300 is written as 0xAC then 0x02.
		// Nothing is bounds-checked here: the caller must reserve the room, and the returned
		// pointer is the next free byte.
		while (x>=0x80)
		{
			*dataArray=(byte)(x|0x80);
			x=x>>7;
			dataArray++;
		}
		*dataArray=(byte)x;
		return (dataArray+1);
	}
	
	static unsafe uint ReadVarint(ref byte* bufPtr, byte* endPtr)
	{
		// Reverses WriteVarint and advances bufPtr past the bytes it consumes. Reaching endPtr
		// before a byte without the high bit throws. A value that still continues after its fifth
		// byte (shift past 28) also throws, so a read never goes beyond endPtr.
		uint res=0;
		int shift=0;
		do 
		{
			if (bufPtr>=endPtr) throw new InvalidDataException(EncodedStringTable.ck());  
		 	var b=*bufPtr++;
			res|=(b&0x7Fu)<<shift;
			if ((b&0x80)==0) return res;
			shift+=7;
		} while (shift<=28);
		throw new InvalidDataException(EncodedStringTable.cL());
	}
	
	/// <summary>
	/// Reinterprets the float's bits as an int with no numeric conversion. Comparing these ints,
	/// unlike comparing the floats, treats a NaN as equal to an identical NaN and tells 0 apart
	/// from -0.
	/// </summary>
	static unsafe int FloatToBits(float v) { return *(int*)&v; }

	static byte[] DeflateBytes(byte[] bufIn)
	{
		// The memory stream starts at the input size, with a minimum of 64 bytes. The
		// DeflateStream is opened with leaveOpen set to true and is disposed before ToArray:
		// disposing it flushes the last compressed block, and leaving ms open keeps it readable
		// afterwards.
		using (MemoryStream ms = new MemoryStream(bufIn.Length>64 ? bufIn.Length : 64))
		{
			using (var deflate=new System.IO.Compression.DeflateStream(ms,System.IO.Compression.CompressionLevel.Optimal,true))
			{
				deflate.Write(bufIn,0,bufIn.Length);
			}
			return ms.ToArray();
		}
	}

	static byte[] InflateBytes(byte[] bufIn, int offset, int buffLength, int expectedSize)
	{
		// The caller supplies the exact uncompressed size, and the output array is allocated up
		// front. Read is looped because a single call may return fewer bytes than requested. A
		// read that returns 0 before expectedSize bytes have arrived means the stream ended short,
		// and it throws.
		var bufOut=new byte[expectedSize];
		// With a size of zero nothing is read, so the trailing-data check below is also skipped.
		if (expectedSize==0) return bufOut;
		using (MemoryStream ms = new MemoryStream(bufIn,offset,buffLength,false))
		{
			using (var deflate=new System.IO.Compression.DeflateStream(ms,System.IO.Compression.CompressionMode.Decompress))
			{
				int total=0;
				while (total<expectedSize)
				{
					int n=deflate.Read(bufOut,total,expectedSize-total);
					if (n<=0) throw new InvalidDataException(EncodedStringTable.cl()); 
					total+=n;
				}
				// On vérifie que l'on est bien en fin de flux de données compressées
				var dummy=new byte[1];
				if (deflate.Read(dummy,0,1)!=0) throw new InvalidDataException(EncodedStringTable.cM()); 
			}
		}
		return bufOut;
	}
	
	/// <summary>
	/// Produces 12 bytes per vector laid out as 12 byte planes of nbValues bytes each (see
	/// FillFloatsFromBytes); UnpackVector3s reads this layout back.
	/// </summary>
	static unsafe byte[] PackVector3s(Vector3[] a)
	{
		int nbValues=a.Length;
		var bufOut=new byte[12*nbValues];
		if (nbValues==0) return bufOut;
		bool modifRepereUnity=_modifRepereUnity; // Optimisation
		float* va=stackalloc float[3];
		fixed (byte* xa=bufOut)
		{
			fixed (Vector3* ra=a)
			{
				for (int i=0; i<nbValues; i++)
				{
					// With the frame flag set, (x,y,z) is stored as (-z,x,y) and UnpackVector3s
					// applies the inverse. Example: (1,2,3) is stored as (-3,1,2) and read back as
					// (1,2,3).
					if (modifRepereUnity) 
					{
						va[0]=-ra[i].z; va[1]=ra[i].x; va[2]=ra[i].y;
					}
					else
					{
						va[0]=ra[i].x; va[1]=ra[i].y; va[2]=ra[i].z;
					}
					FillBytesFromFloats(xa,nbValues,i,va,3);
				}
			}
		}
		return bufOut;
	}
	static unsafe Vector3[] UnpackVector3s(byte[] bufIn, int nbValues)
	{
		// 12L keeps the product in long, so a huge nbValues cannot overflow into a false match.
		// The buffer must hold exactly 12 bytes per vector.
		if (nbValues<0 || 12L*nbValues!=bufIn.Length) throw new InvalidDataException(EncodedStringTable.cm()); 
		var a=new Vector3[nbValues];
		if (nbValues==0) return a;
		bool modifRepereUnity=_modifRepereUnity; // Optimisation
		float* va=stackalloc float[3];
		fixed (byte* xa=bufIn)
		{
			fixed (Vector3* ra=a)
			{
				for (int i=0; i<nbValues; i++)
				{
					FillFloatsFromBytes(xa,nbValues,i,va,3);
					if (modifRepereUnity) 
					{
						ra[i].z=-va[0]; ra[i].x=va[1]; ra[i].y=va[2];
					}
					else
					{
						ra[i].x=va[0]; ra[i].y=va[1]; ra[i].z=va[2];
					}
				}
			}
		}
		return a;
	}

	static unsafe byte[] EncodeTriangleIndices(int[] indices) 
	{
		int nbIndices=(indices==null ? 0 : indices.Length); // On est tolérant si 'indices' est null
		if (nbIndices==0) return new byte[0];

		// Each index becomes one zigzag varint, and the buffer is trimmed to the bytes actually
		// written at the end.
		long tailleMax=nbIndices*5L; // Chaque sommet est décrit sur un maximum de 5 octets soit (5 x nbIndices) octets

		// More than about 429 million indices would need an array longer than an int can index, so
		// this throws before allocating.
		if (tailleMax>int.MaxValue) throw new InvalidDataException(EncodedStringTable.cN()); // Note: On rajoute la vérification de la tailleMax

		var bufOut=new byte[tailleMax];
		bool modifRepereUnity=_modifRepereUnity; // Pour optimisation
		int finalSize;
		fixed (byte* bufTableExplicite=bufOut)
		{
			fixed (int* table_explicite=indices)
			{
				byte* nextPtr=bufTableExplicite;
				int derniere_valeur=0;
				// For each triangle, a is stored as a delta from the previous triangle's a, and b
				// and c as deltas from a, so neighbouring triangles give small numbers. Example
				// with the flag off, (10,11,12) then (12,11,13): the deltas are 10,1,2 then
				// 2,-1,1, which zigzag to 20,2,4,4,1,2, six one-byte varints.
				int nb_triangles=nbIndices/3;
				for (int k=0; k<nb_triangles; k++)
				{
					int a,b,c;
					int i=k*3;
					// Calcul de a,b,c en fonction du repère modifié, si besoin
					if (modifRepereUnity)	// Le triangle est dans l'ordre inverse pour le repère modifié
					{
						// Swapping a and c reverses the winding. The frame remap (-z,x,y) has
						// determinant -1 and so mirrors the mesh, which is why the order must
						// flip. DecodeTriangleIndices swaps the two back.
						a=table_explicite[i+2];
						b=table_explicite[i+1];
						c=table_explicite[i];
					}
					else
					{
						a=table_explicite[i];
						b=table_explicite[i+1];
						c=table_explicite[i+2];
					}					
					// 1 delta sommets
					nextPtr=WriteVarint(nextPtr,ZigZagEncode(a-derniere_valeur));
					nextPtr=WriteVarint(nextPtr,ZigZagEncode(b-a));
					nextPtr=WriteVarint(nextPtr,ZigZagEncode(c-a));
					derniere_valeur=a;
				}
				// When the count is not a multiple of 3, each leftover index is stored as a delta
				// from the value before it.
				for (int i=nb_triangles*3; i<nbIndices; i++)
				{
					int x=table_explicite[i];
					nextPtr=WriteVarint(nextPtr,ZigZagEncode(x-derniere_valeur));
					derniere_valeur=x;
				}
				finalSize=(int)(nextPtr-bufTableExplicite);
			}
		}
		if (finalSize!=bufOut.Length) Array.Resize(ref bufOut,finalSize);
		return bufOut;
	}

	static unsafe int[] DecodeTriangleIndices(byte[] buf,int nbIndices,int verticesCount)
	{
		// nbIndices comes from the caller, not from the buffer. This method mirrors
		// EncodeTriangleIndices and must run under the same frame flag. A negative count throws.
		if (nbIndices<0) throw new InvalidDataException(EncodedStringTable.cn()); 
		var tableIndices=new int[nbIndices];
		if (nbIndices==0) return tableIndices;
		bool modifRepereUnity=_modifRepereUnity; // Pour optimisation
		fixed (byte* bufBufferPtr=buf)
		{
			byte* bufPtr=bufBufferPtr;
			// An empty buf is pinned as a null pointer, so endPtr equals bufPtr and the first
			// ReadVarint throws whenever indices are expected.
			byte* endPtr=bufBufferPtr+buf.Length; // Pointe juste après la fin du buffer
			int derniere_valeur=0;
			int nb_triangles=nbIndices/3;
			for (int i=0; i<nb_triangles; i++)
			{
				int i3=i*3;
				// b and c are relative to a, and a is relative to the previous triangle's a. Each
				// result is checked by HDecoMesh_check_index_valid against verticesCount before it
				// is stored.
				int a=derniere_valeur+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
				int b=a+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
				int c=a+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
				HDecoMesh_check_index_valid(a,verticesCount);
				HDecoMesh_check_index_valid(b,verticesCount);
				HDecoMesh_check_index_valid(c,verticesCount);
				if (modifRepereUnity) // Le triangle est dans l'ordre inverse pour le repère modifié 
				{
					tableIndices[i3+2]=a;
					tableIndices[i3+1]=b;
					tableIndices[i3]=c;
				}
				else
				{
					tableIndices[i3+0]=a; 
					tableIndices[i3+1]=b;
					tableIndices[i3+2]=c;
				}
				derniere_valeur=a;
			}
			for (int i=nb_triangles*3; i<nbIndices; i++)
			{	
				int v=derniere_valeur+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
				HDecoMesh_check_index_valid(v,verticesCount);
				tableIndices[i]=v;
				derniere_valeur=v;
			}
			// Every byte must be consumed; leftover bytes mean the count and the stream disagree,
			// and this throws.
			if ((IntPtr)bufPtr!=(IntPtr)endPtr) throw new InvalidDataException(EncodedStringTable.cO()); 
		}
		return tableIndices;
	}
	
	static unsafe byte[] PackColors(Color[] c, int nbVertices)
	{
		// Picks one of three forms, tagged by the first byte. Form 1 is one RGBA colour for every
		// vertex (5 bytes). Form 2 is one shared alpha byte, then RGB per colour. Form 3 is RGBA
		// per colour. Each channel is quantized as (byte)(v*255+0.5), which rounds to nearest: 0.5
		// gives 128.
		var firstColor=c[0];
		bool allEquals=true;
		bool allSameAlpha=true;
		// The loop stops early once both flags are false. The equality test includes alpha, so
		// allEquals implies allSameAlpha.
		for (int i=1; i<c.Length; i++)
		{
			if (allEquals && (c[i].r!=firstColor.r || c[i].g!=firstColor.g || c[i].b!=firstColor.b || c[i].a!=firstColor.a)) {allEquals=false; if (!allSameAlpha) break; }
			if (firstColor.a!=c[i].a) {allSameAlpha=false; if (!allEquals) break; }
		}
		// Form 1 is used only when the array length equals nbVertices, because UnpackColors
		// expands form 1 to nbVertices entries. An all-equal array of any other length falls
		// through to form 2.
		if (allEquals && c.Length==nbVertices)
		{
			return new byte[]{1,(byte)((firstColor.r*255.0f)+0.5f),(byte)((firstColor.g*255.0f)+0.5f),(byte)((firstColor.b*255.0f)+0.5f),(byte)((firstColor.a*255.0f)+0.5f)};
		}
		else if (allSameAlpha)
		{
			var bufOut=new byte[2+3*c.Length];
			bufOut[0]=2;
			bufOut[1]=(byte)((firstColor.a*255.0f)+0.5f);
			fixed (byte* xa=bufOut)
			{
				byte* ptr=xa+2;
				for (int i=0; i<c.Length; i++)
				{
					*ptr++=(byte)((c[i].r*255.0f)+0.5f);
					*ptr++=(byte)((c[i].g*255.0f)+0.5f);
					*ptr++=(byte)((c[i].b*255.0f)+0.5f);
				}
			}
			return bufOut;
		}
		else
		{
			var bufOut=new byte[1+4*c.Length];
			bufOut[0]=3;
			fixed (byte* xa=bufOut)
			{	
				byte* ptr=xa+1;
				for (int i=0; i<c.Length; i++)
				{
					*ptr++=(byte)((c[i].r*255.0f)+0.5f);
					*ptr++=(byte)((c[i].g*255.0f)+0.5f);
					*ptr++=(byte)((c[i].b*255.0f)+0.5f);
					*ptr++=(byte)((c[i].a*255.0f)+0.5f);
				}
			}
			return bufOut;
		}
	}

	static unsafe Color[] UnpackColors(byte[] buf, int nbVertices)
	{
		// An empty buffer yields no colours. Form 1 repeats its colour nbVertices times (0 times
		// if nbVertices is negative); forms 2 and 3 take their count from the buffer length. A
		// channel byte b becomes b/255, so 128 reads back as about 0.502.
		if (buf.Length==0) return new Color[]{}; 
		byte type=buf[0];
		if (type==1)
		{
			if (buf.Length!=5) throw new InvalidDataException(EncodedStringTable.co()); 
			Color c=new Color(buf[1]*(1.0f/255.0f),buf[2]*(1.0f/255.0f),buf[3]*(1.0f/255.0f),buf[4]*(1.0f/255.0f));
			int n=nbVertices<=0 ? 0 : nbVertices;
			var res=new Color[n];
			for (int i=0; i<n; i++)
			{
				res[i]=c;
			}
			return res;
		}
		else if (type==2)
		{
			// Form 2 needs the alpha byte plus whole RGB triples: 2+3n bytes.
			if (buf.Length<2 || (buf.Length-2)%3!=0) throw new InvalidDataException(EncodedStringTable.cP()); 
			int n=(buf.Length-2)/3;
			float alpha=buf[1]*(1.0f/255.0f);
			var res=new Color[n];
			fixed (byte* xa=buf)
			{
				byte* ptr=xa+2;
				for (int i=0; i<n; i++)
				{
					res[i].r=(*ptr++)*(1.0f/255.0f);
					res[i].g=(*ptr++)*(1.0f/255.0f);
					res[i].b=(*ptr++)*(1.0f/255.0f);
					res[i].a=alpha;
				}
			}
			return res;
		}
		else if (type==3)
		{
			// Form 3 is the tag byte plus 4 bytes per colour.
			if ((buf.Length-1)%4!=0) throw new InvalidDataException(EncodedStringTable.cp()); 
			int n=(buf.Length-1)/4;
			var res=new Color[n];
			fixed (byte* xa=buf)
			{
				byte* ptr=xa+1;
				for (int i=0; i<n; i++)
				{
					res[i].r=(*ptr++)*(1.0f/255.0f);
					res[i].g=(*ptr++)*(1.0f/255.0f);
					res[i].b=(*ptr++)*(1.0f/255.0f);
					res[i].a=(*ptr++)*(1.0f/255.0f);
				}
			}
			return res;
		}
		else
		{
			throw new InvalidDataException(EncodedStringTable.cQ()); 
		}
	}

	static unsafe byte[] SerializePointMap(Dictionary<string,Vector3> dico)
	{
		// Layout: an int count, then for each entry an int key length in bytes, the key bytes from
		// TextEncoding, and three floats, with ints and floats in native byte order. Keys are
		// encoded in a first pass so the buffer can be sized exactly. Example: two 3-byte keys
		// give 4+2*(4+3+12)=42 bytes.
		int nbElt=dico.Count;
		byte[][] tabString=new byte[nbElt][]; 
		int nbOctets=4; // Nombre d'éléments
		int i=0;
		foreach (KeyValuePair<string,Vector3> pair in dico)
		{
			tabString[i]=TextEncoding.GetBytes(pair.Key);
			nbOctets+=4+tabString[i].Length+12; // On a un int pour la taille de la chaine (en octets), la chaine, et les trois floats
			i++;
		}
		var bufOut=new byte[nbOctets];
		bool modifRepereUnity=_modifRepereUnity; // Optimisation
		fixed (byte* xo=bufOut)
		{
			byte* wPtr=xo;
			*(int*)wPtr=nbElt;
			wPtr+=4;
			i=0;
			// The second pass relies on the dictionary enumerating in the same order as the first.
			// It does, because the dictionary is not modified between the two passes, so
			// tabString[i] belongs to this pair.
			foreach (KeyValuePair<string,Vector3> pair in dico)
			{
				var key_bytes=tabString[i];
				*((int*)wPtr)=key_bytes.Length;
				wPtr+=4;
				for (int ii=0; ii<key_bytes.Length; ii++) *(wPtr++)=key_bytes[ii];
				// Coordonnées
				var v=pair.Value;
				// Applies the same (-z,x,y) remap as PackVector3s when the frame flag is set.
				if (modifRepereUnity) *((float*)wPtr)=-v.z; else *((float*)wPtr)=v.x;
				wPtr+=4;
				if (modifRepereUnity) *((float*)wPtr)=v.x; else *((float*)wPtr)=v.y;
				wPtr+=4;
				if (modifRepereUnity) *((float*)wPtr)=v.y; else *((float*)wPtr)=v.z;
				wPtr+=4;
				i++;
			}
		}
		return bufOut;
	}
		
	static Dictionary<string,Vector3> DeserializePointMap(byte[] buf)
	{
		var res=new Dictionary<string,Vector3>();
		// Fewer than 4 bytes, including an empty buffer, gives an empty map rather than an error.
		if (buf.Length<4) return res;
		// Lecture du nombre d'éléments
		int i=0;
		int nbElt=ByteArrayToInt32_fast(buf,i);
		i+=4;	
		if (nbElt<0) throw new InvalidDataException(EncodedStringTable.cq()); 
		// On vérifie que l'on a assez d'octets devant nous
		if (nbElt*16L>buf.Length-4L) throw new InvalidDataException(EncodedStringTable.cR()); // On a besoin de 1 int + 3 floats par pair
		bool modifRepereUnity=_modifRepereUnity; // Optimisation
		for (int objCnt=0; objCnt<nbElt; objCnt++)
		{
			if (i+4>buf.Length) throw new InvalidDataException(EncodedStringTable.cr()); 
			int lengthKeyBytes=ByteArrayToInt32_fast(buf,i);
			i+=4;
			// The long sum guards against overflow. The key bytes and the 12 coordinate bytes
			// after them must both fit in the buffer.
			if (lengthKeyBytes<0 || (long)i+(long)lengthKeyBytes+12L>buf.Length) throw new InvalidDataException(EncodedStringTable.cr()); 
			var key=TextEncoding.GetString(buf,i,lengthKeyBytes);
			i+=lengthKeyBytes;
			float coord_x=ByteArrayToSingle_fast(buf,i);
			i+=4;
			float coord_y=ByteArrayToSingle_fast(buf,i);
			i+=4;
			float coord_z=ByteArrayToSingle_fast(buf,i);
			i+=4;
			// Inverse of the (-z,x,y) remap: stored (x',y',z') gives (y',z',-x'). Entries are
			// assigned by key, so a repeated key keeps its last value.
			res[key]=modifRepereUnity ? new Vector3(coord_y,coord_z,-coord_x) : new Vector3(coord_x,coord_y,coord_z);
		}
		// Trailing bytes after the last entry throw.
		if (i!=buf.Length) throw new InvalidDataException(EncodedStringTable.cS()); 
		return res;
	}

	static unsafe byte[] PackVector2s(Vector2[] a)
	{
		// Stores 8 bytes per vector in 8 byte planes, with no frame remap.
		int nbValues=a.Length;
		var bufOut=new byte[8*nbValues];
		if (nbValues==0) return bufOut;
		float* valeurs=stackalloc float[2];
		fixed (byte* xa=bufOut)
		{
			fixed (Vector2* ra=a)
			{
				for (int i=0; i<nbValues; i++)
				{
					valeurs[0]=ra[i].x; valeurs[1]=ra[i].y; 
					FillBytesFromFloats(xa,nbValues,i,valeurs,2);
				}
			}
		}
		return bufOut;
	}
	static unsafe Vector2[] UnpackVector2s(byte[] buf)
	{
		// The vector count is derived from the length, so any length that is a multiple of 8 is
		// accepted.
		if (buf.Length%8!=0) throw new InvalidDataException(EncodedStringTable.cs()); // 2 floats par valeur
		int nbValues=buf.Length/8;		
		var a=new Vector2[nbValues];
		if (nbValues==0) return a;
		float* valeurs=stackalloc float[2];
		fixed (byte* xa=buf)
		{
			fixed (Vector2* ra=a)
			{
				for (int i=0; i<nbValues; i++)
				{
					FillFloatsFromBytes(xa,nbValues,i,valeurs,2);
					ra[i].x=valeurs[0]; ra[i].y=valeurs[1]; 
				}
			}
		}
		return a;
	}
	
	static unsafe byte[][] SplitVector3Planes(Vector3[][] vectorArrays, int arrayCount, int totalCount)
	{
		// Lays all non-empty arrays end to end in one planar buffer, using totalCount as the plane
		// stride, then cuts its 12 byte planes into 12 separate arrays of totalCount bytes.
		// totalCount must be at least the sum of the array lengths, and positions beyond that sum
		// stay zero. Example: arrays of 2 and 3 vectors with totalCount 5; the second array's
		// vectors take positions 2..4 in every plane.
		var bufOut=new byte[12L*totalCount];
		if (totalCount>0)
		{
			bool modifRepereUnity=_modifRepereUnity; // Pour optimisation
			float* valeurs=stackalloc float[3];
			fixed (byte* dataArray=bufOut)
			{
				int nextPosInBuf=0;
				for (int iVec3=0; iVec3<arrayCount; iVec3++)
				{
					var ata=vectorArrays[iVec3];
					if (ata!=null && ata.Length>0)
					{
						fixed (Vector3* ra=ata)
						{
							for (int i=0; i<ata.Length; i++) // Ecrit les ata.Length vecteurs
							{
								if (modifRepereUnity) 
								{
									valeurs[0]=-ra[i].z; valeurs[1]=ra[i].x; valeurs[2]=ra[i].y;
								}
								else
								{
									valeurs[0]=ra[i].x; valeurs[1]=ra[i].y; valeurs[2]=ra[i].z;
								}
								FillBytesFromFloats(dataArray,totalCount,nextPosInBuf+i,valeurs,3);
							}
						}
						nextPosInBuf+=ata.Length;
					}
				}
			}
		}
		var allBufOut12=new byte[12][];
		// Plane iCol holds byte iCol%4 of component iCol/4 for every vector.
		for (int iCol=0; iCol<12; iCol++)
		{
			var column=new byte[totalCount];
			allBufOut12[iCol]=column; // On remet quand même un tableau pour les vecteurs vides
			if (totalCount>0)
			{
				Array.Copy(bufOut,(long)iCol*totalCount,column,0L,totalCount);
			}
		}
		return allBufOut12;
	}

	static byte[] ConcatSectionPayloads(ChunkEntry[] buf, int[] indices_des_buffers, int tailleVert)
	{
		// Reverses SplitVector3Planes. The 12 ChunkEntry payloads named by indices_des_buffers,
		// taken in plane order, are joined into one planar buffer of 12*tailleVert bytes, which
		// UnpackVector3Range reads with tailleVert as its stride. Each payload must be exactly
		// tailleVert bytes long or this throws.
		var bufOut=new byte[12L*tailleVert];
		for (int iCol=0; iCol<12; iCol++)
		{
			var tatv=buf[indices_des_buffers[iCol]].Pending;
			if (tatv==null || tatv.Length!=tailleVert) throw new InvalidDataException(EncodedStringTable.cT());
			if (tailleVert>0)
			{
				Array.Copy(tatv,0L,bufOut,(long)iCol*tailleVert,tailleVert);
			}
		}
		return bufOut;
	}

	// Retourne les vertices à partir d'une partie du buffer
	static unsafe Vector3[] UnpackVector3Range(byte[] bufIn, int taille_bufIn, int deb, int nb_vertices)
	{
		// taille_bufIn is the vector count of the whole planar buffer and serves as the stride; it
		// is not a byte length. This reads vectors deb to deb+nb_vertices-1, so each array can be
		// taken back out of the joined buffer. A request for zero vectors returns before the range
		// check.
		var a=new Vector3[nb_vertices];
		if (nb_vertices==0) return a;

		if (deb<0 || (long)deb+nb_vertices>taille_bufIn) throw new InvalidDataException(EncodedStringTable.ct()); 

		bool modifRepereUnity=_modifRepereUnity; // Optimisation
		float* valeurs=stackalloc float[3];
		fixed (byte* xa=bufIn)
		{
			fixed (Vector3* ra=a)
			{
				for (int i=0; i<nb_vertices; i++)
				{
					FillFloatsFromBytes(xa,taille_bufIn,deb+i,valeurs,3);
					if (modifRepereUnity) 
					{
						ra[i].z=-valeurs[0]; ra[i].x=valeurs[1]; ra[i].y=valeurs[2];
					}
					else
					{
						ra[i].x=valeurs[0]; ra[i].y=valeurs[1]; ra[i].z=valeurs[2];
					}
				}
			}
		}
		return a;
	}

	static unsafe byte[] EncodeTriangleRanges(int[][] indicesArr, int deb, int fin)
	{
		// Encodes arrays deb to fin-1 back to back. A null outer array, an index past its end and
		// a null entry each count as an empty array. This first pass sums an upper bound of 5
		// bytes per index.
		long totalSize=0;
		for (int i=deb;i<fin;i++)
		{
			var indices=(indicesArr==null ? null : (i<indicesArr.Length ? indicesArr[i] : null));
			totalSize+=5L*(indices==null ? 0 : indices.Length); // Chaque sommet est décrit sur un maximum de 5 octets soit (5 x nbIndices) octets
		}

		if (totalSize==0L) return new byte[0];

		// On vérifie que la taille ne dépasse pas la capacité de Int32
		if (totalSize>int.MaxValue) throw new InvalidDataException(EncodedStringTable.cU()); // Note: On rajoute la vérification de la tailleMax

		var bufOut=new byte[totalSize];

		bool modifRepereUnity=_modifRepereUnity; // Pour optimisation

		int resSize;
		fixed (byte* resByte=bufOut)
		{
			byte* nextPtr=resByte;

			for (int ii=deb;ii<fin;ii++)
			{
				var indices=(indicesArr==null ? null : (ii<indicesArr.Length ? indicesArr[ii] : null));
				int nbIndices=(indices==null ? 0 : indices.Length); // On est tolérant si 'indices' est null
				if (nbIndices!=0)
				{
					fixed (int* table_explicite=indices)
					{
						// The delta base resets to 0 for every array, so each array's stream is
						// self-contained and DecodeTriangleRanges can restart its base at the same
						// point.
						int derniere_valeur=0;
						int nb_triangles=nbIndices/3;
						for (int k=0; k<nb_triangles; k++)
						{
							int a,b,c;
							int i=k*3;
							// Calcul de a,b,c en fonction du repère modifié, si besoin
							if (modifRepereUnity)	// Le triangle est dans l'ordre inverse pour le repère modifié
							{
								a=table_explicite[i+2];
								b=table_explicite[i+1];
								c=table_explicite[i];
							}
							else
							{
								a=table_explicite[i];
								b=table_explicite[i+1];
								c=table_explicite[i+2];
							}					
							// 1 delta sommets
							nextPtr=WriteVarint(nextPtr,ZigZagEncode(a-derniere_valeur));
							nextPtr=WriteVarint(nextPtr,ZigZagEncode(b-a));
							nextPtr=WriteVarint(nextPtr,ZigZagEncode(c-a));
							derniere_valeur=a;
						}
						for (int i=nb_triangles*3; i<nbIndices; i++)
						{
							int x=table_explicite[i];
							nextPtr=WriteVarint(nextPtr,ZigZagEncode(x-derniere_valeur));
							derniere_valeur=x;
						}
					}
				}
			}
			resSize=(int)(nextPtr-resByte); // size effective, valable dans tous les cas
		}

		if (resSize!=bufOut.Length) Array.Resize(ref bufOut,resSize);
		return bufOut;
	}

	static unsafe void DecodeTriangleRanges(byte[] bufIn, int[] tailleIndicesArray, int[] tableDesVertices, bool[] validTab, int[][] arrayOutGlobal, int deb, int fin)
	{
		// Walks one shared pointer through the streams written by EncodeTriangleRanges.
		// tailleIndicesArray gives each array's index count and tableDesVertices its vertex bound.
		// The streams carry no lengths, so the caller's counts must match what was encoded.
		bool modifRepereUnity=_modifRepereUnity; // Pour optimisation
		fixed (byte* bufBufferPtr=bufIn)
		{
			byte* bufPtr=bufBufferPtr;
			byte* endPtr=bufBufferPtr+bufIn.Length; // Pointe juste après la fin du buffer

			for (int ixxx=deb;ixxx<fin;ixxx++)
			{
				int nbIndices=tailleIndicesArray[ixxx];
				if (nbIndices<0) throw new InvalidDataException(EncodedStringTable.cn()); 
				var tableIndices=new int[nbIndices];
				int verticesCount=tableDesVertices[ixxx];
				if (nbIndices!=0)
				{
					// The base resets per array, matching the encoder.
					int derniere_valeur=0;
					int nb_triangles=nbIndices/3;
					for (int i=0; i<nb_triangles; i++)
					{
						int i3=i*3;
						int a=derniere_valeur+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
						int b=a+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
						int c=a+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
						HDecoMesh_check_index_valid(a,verticesCount);
						HDecoMesh_check_index_valid(b,verticesCount);
						HDecoMesh_check_index_valid(c,verticesCount);
						if (modifRepereUnity) // Le triangle est dans l'ordre inverse pour le repère modifié 
						{
							tableIndices[i3+2]=a;
							tableIndices[i3+1]=b;
							tableIndices[i3]=c;
						}
						else
						{
							tableIndices[i3+0]=a; 
							tableIndices[i3+1]=b;
							tableIndices[i3+2]=c;
						}
						derniere_valeur=a;
					}
					for (int i=nb_triangles*3; i<nbIndices; i++)
					{	
						int v=derniere_valeur+ZigZagDecode(ReadVarint(ref bufPtr,endPtr));
						HDecoMesh_check_index_valid(v,verticesCount);
						tableIndices[i]=v;
						derniere_valeur=v;
					}
				}
				// Indices are decoded even when validTab marks an array as invalid, which keeps
				// the pointer aligned for the next array; only the stored result becomes an empty
				// array. A null validTab keeps every array.
				arrayOutGlobal[ixxx]=(validTab==null || validTab[ixxx] ? tableIndices : (new int[0]));
			}

			// All arrays together must consume the buffer exactly; leftover bytes throw.
			if ((IntPtr)bufPtr!=(IntPtr)endPtr) throw new InvalidDataException(EncodedStringTable.cu()); 
		}
	}

	// Début de la tranche 'index' lorsque 'total' éléments sont répartis en 'parts' tranches, borné à 'total'
	static int ClampCount(int total,int parts,int index)
	{
		// chunkSize is the ceiling of total/parts, and the long product avoids overflow. Example
		// with total 10 and parts 4: chunkSize is 3, and index 0 to 4 gives 0,3,6,9,10 (12 is
		// clamped to 10), so consecutive indices bound slices of 3,3,3,1.
		int chunkSize=(total+parts-1)/parts;
		long start=(long)index*chunkSize;
		if (start<=total) return (int)start;
		return total;
	}

	static byte ByteWidthFor(int aj)
	{
		// Returns how many bytes can hold every index below aj. 256 values fit in one byte, so
		// aj=256 gives 1 and aj=257 gives 2; zero or a negative value gives 1.
		if (aj<=0x100) return 1;
		if (aj<=0x10000) return 2;
		if (aj<=0x1000000) return 3;
		return 4;
	}
	
	// Note: On compare les valeurs de bits (FloatToBits) pour gérer les NaN
	static unsafe byte[] SerializeInstances2(osh_instance[] instances, int cellCount)
	{
		// Layout: a 14-byte header (int 2, int cellCount, int instance count, a flags byte, the
		// index width), then the shared rotation (16 bytes) if flag bit 0 is set and the shared
		// scale (12 bytes) if bit 1 is set. Each cellIndex follows in coordSize little-endian
		// bytes, then positions in 12 byte planes, then per-instance rotations and scales in
		// planes when they are not shared. Example: 3 instances, cellCount 300, one shared
		// rotation, differing scales: 14+16+6+36+36=108 bytes.
		int nbInstances=instances.Length;
		bool sameRotation=true;
		bool sameScale=true;
		for (int i=1; i<nbInstances; i++)
		{
			if (sameRotation)
			{
				if (FloatToBits(instances[i].rotation.x)!=FloatToBits(instances[0].rotation.x) || FloatToBits(instances[i].rotation.y)!=FloatToBits(instances[0].rotation.y) || FloatToBits(instances[i].rotation.z)!=FloatToBits(instances[0].rotation.z) || FloatToBits(instances[i].rotation.w)!=FloatToBits(instances[0].rotation.w))
				{
					sameRotation=false;
				}
			}
			if (sameScale)
			{
				if (FloatToBits(instances[i].scale.x)!=FloatToBits(instances[0].scale.x) || FloatToBits(instances[i].scale.y)!=FloatToBits(instances[0].scale.y) || FloatToBits(instances[i].scale.z)!=FloatToBits(instances[0].scale.z))
				{
					sameScale=false;
				}
			}
			if (!sameRotation && !sameScale) break; // Plus d'intérêt à écarter de chercher
		}
		byte coordSize=ByteWidthFor(cellCount);
		byte flags=(byte)((sameRotation ? 1 : 0) | (sameScale ? 2 : 0));
		// The size formula follows the write order below, and TryDeserializeInstances2 checks the
		// same formula.
		var bufOut=new byte[14L+(sameRotation ? 16L : 0L)+(sameScale ? 12L : 0L)+(long)coordSize*nbInstances+12L*nbInstances+(sameRotation ? 0L : 16L*nbInstances)+(sameScale ? 0L : 12L*nbInstances)];
		float* valeurs=stackalloc float[4];
		fixed (byte* bufX=bufOut)
		{
			byte* ptr=bufX; // 14 bytes 
			*((int*)ptr)=2; ptr+=4;
			*((int*)ptr)=cellCount; ptr+=4;
			*((int*)ptr)=nbInstances; ptr+=4;
			*(ptr++)=flags;
			*(ptr++)=coordSize;
			if (sameRotation) 
			{	
				*((float*)ptr)=instances[0].rotation.x; ptr+=4;
				*((float*)ptr)=instances[0].rotation.y; ptr+=4;
				*((float*)ptr)=instances[0].rotation.z; ptr+=4;
				*((float*)ptr)=instances[0].rotation.w; ptr+=4;
			}
			if (sameScale)
			{
				*((float*)ptr)=instances[0].scale.x; ptr+=4;
				*((float*)ptr)=instances[0].scale.y; ptr+=4;
				*((float*)ptr)=instances[0].scale.z; ptr+=4;
			}
			for (int i=0; i<nbInstances; i++)
			{
				uint index=(uint)instances[i].cellIndex;
				// Low byte first, truncated to coordSize bytes. Example: cellIndex 300 with
				// coordSize 2 writes 0x2C, then 0x01.
				for (int j=0; j<coordSize; j++)
				{
					*ptr++=(byte)(index>>(8*j));
				}
			}
			for (int i=0; i<nbInstances; i++) 
			{	
				valeurs[0]=instances[i].position.x; valeurs[1]=instances[i].position.y; valeurs[2]=instances[i].position.z; 
				// ptr stays at the start of the block while FillBytesFromFloats fills the planes
				// with stride nbInstances; the whole block is skipped afterwards.
				FillBytesFromFloats(ptr,nbInstances,i,valeurs,3);
			}
			ptr+=12*nbInstances;
			if (!sameRotation)
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					valeurs[0]=instances[i].rotation.x; valeurs[1]=instances[i].rotation.y; valeurs[2]=instances[i].rotation.z; valeurs[3]=instances[i].rotation.w; 
					FillBytesFromFloats(ptr,nbInstances,i,valeurs,4);
				}
				ptr+=16*nbInstances;
			}
			if (!sameScale)
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					valeurs[0]=instances[i].scale.x; valeurs[1]=instances[i].scale.y; valeurs[2]=instances[i].scale.z; 
					FillBytesFromFloats(ptr,nbInstances,i,valeurs,3);
				}
				ptr+=12*nbInstances;
			}
		}
		return bufOut;
	}

	static unsafe bool TryDeserializeInstances2(byte[] bufIn, int taille_bufIn, out osh_instance[] res)
	{
		// Any mismatch returns false rather than throwing, and res is left null. taille_bufIn is
		// the expected cell count: the stored count, the index width and every decoded index must
		// agree with it. The total length must match SerializeInstances2's formula exactly.
		res=null;
		// 14 bytes minimum 
		if (bufIn==null || bufIn.Length<14) return false;
		int version=ByteArrayToInt32_fast(bufIn,0); if (version!=2) return false;
		int total_cells=ByteArrayToInt32_fast(bufIn,4); if (total_cells!=taille_bufIn) return false;
		int nbInstances=ByteArrayToInt32_fast(bufIn,8); if (nbInstances<=0) return false;
		byte flags=bufIn[12];
		byte coordSize=bufIn[13];
		bool sameRotation=(flags&1)!=0;
		bool sameScale=(flags&2)!=0;
		if (coordSize<1 || coordSize>4) return false; 
		if (coordSize!=ByteWidthFor(taille_bufIn)) return false;
		// Check size
		if (14L+(sameRotation ? 16L : 0L)+(sameScale ? 12L : 0L)+(long)coordSize*nbInstances+12L*nbInstances+(sameRotation ? 0L : 16L*nbInstances)+(sameScale ? 0L : 12L*nbInstances)!=bufIn.Length) return false;

		// Decode
		var resInstances=new osh_instance[nbInstances];
		// These are read back only when the matching flag is set, and in that case they are filled
		// from the bytes after the header.
		var commonRotation=Quaternion.identity;
		var commonScale=Vector3.one;
		float* valeurs=stackalloc float[4];
		fixed (byte* bufPtr=bufIn)
		{
			byte* ptr=bufPtr+(12+2); // 14 bytes
			if (sameRotation) 
			{	
				commonRotation.x=*(float*)ptr; ptr+=4;
				commonRotation.y=*(float*)ptr; ptr+=4;
				commonRotation.z=*(float*)ptr; ptr+=4;
				commonRotation.w=*(float*)ptr; ptr+=4;
			}
			if (sameScale)
			{
				commonScale.x=*(float*)ptr; ptr+=4;
				commonScale.y=*(float*)ptr; ptr+=4;
				commonScale.z=*(float*)ptr; ptr+=4;
			}
			for (int i=0; i<nbInstances; i++)
			{
				uint index=0;
				for (int j=0; j<coordSize; j++)
				{
					index|=((uint)*ptr++)<<(8*j);
				}
				// Each index is bounds-checked against the cell count before it is stored.
				if (index>=(uint)taille_bufIn) return false; // Out of bound index
				resInstances[i].cellIndex=(int)index;
			}

			for (int i=0; i<nbInstances; i++) 
			{	
				FillFloatsFromBytes(ptr,nbInstances,i,valeurs,3);
				resInstances[i].position=new Vector3(valeurs[0],valeurs[1],valeurs[2]);
			}
			ptr+=12*nbInstances;

			if (sameRotation)
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					resInstances[i].rotation=commonRotation;
				}
				// Pas d'incrément
			}
			else
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					FillFloatsFromBytes(ptr,nbInstances,i,valeurs,4);
					resInstances[i].rotation=new Quaternion(valeurs[0],valeurs[1],valeurs[2],valeurs[3]);
				}
				ptr+=16*nbInstances;
			}
			if (sameScale)
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					resInstances[i].scale=commonScale;
				}
				// Pas d'incrément
			}
			else
			{
				for (int i=0; i<nbInstances; i++) 
				{	
					FillFloatsFromBytes(ptr,nbInstances,i,valeurs,3);
					resInstances[i].scale=new Vector3(valeurs[0],valeurs[1],valeurs[2]);
				}
				ptr+=12*nbInstances;
			}
		}
		// With the frame flag set, each instance goes through ConvertInstanceFrame with false, and
		// any failure rejects the whole buffer. res is assigned only after every step has
		// succeeded.
		if (_modifRepereUnity)
		{
			for (int i=0; i<resInstances.Length; i++)
			{
				if (!ConvertInstanceFrame(resInstances[i],false,out resInstances[i])) return false;
			}
		}

		res=resInstances;
		return true;
	}
	
	static Section CreateEncodedSection(byte kind,byte[] buf,bool compressible)
	{
		// Wraps an uncompressed buffer as a section. Flags 1 only marks it as a compression
		// candidate; EncodeSection makes the final choice.
		var m=new Section();
		m.Payload=buf; // Buffer non compressé
		m.PayloadLength=buf.Length; // Taille non compressée
		m.Flags=(byte)(compressible ? 1 : 0); // Activation de la compression
		m.Kind=kind;
		return m;
	}
	
	/// Buffer compression method: With MT parallelization or not
	/// Ainsi, on peut comparer les performances et vérifier que l'on ne tombe pas dans le MT sur des buffers trop petits
	static void EncodeSections(List<Section> tabMcs, bool createMCSE_mustUseCompress)
	{
		// Wrapper: Solution C#-friendly pour trier les buffers avant d'appeler une fonction void(int)
		var wrapper=new SectionBatch();
		// The compress flag travels in wrapper.Descending and is passed on as EncodeSection's
		// second argument in the sequential path.
		wrapper.Segments=tabMcs;
		wrapper.Descending=createMCSE_mustUseCompress;
		int nbBuffers=wrapper.Segments.Count;

		// With parallel mode on and more than one section, an index array is sorted with the
		// wrapper's Compare, and Parallel.For runs ParallelSectionSorter.Apply for each index. A
		// single section always takes the sequential path.
		if (_v7SectionsParallel && nbBuffers>1) 
		{
			try 
			{
				var binBufContent=new ParallelSectionSorter();
				binBufContent.Comparer=wrapper;
				// Index tries par tailles décroissantes
				binBufContent.Order=new int[nbBuffers];
				for (int i=0; i<nbBuffers; i++) 
				{
					binBufContent.Order[i]=i;
				}
				Array.Sort(binBufContent.Order,new Comparison<int>(binBufContent.Comparer.Compare));
				Parallel.For(0,nbBuffers,new Action<int>(binBufContent.Apply));
			}
			catch (AggregateException ae) 
			{
				// Exceptions from worker threads arrive wrapped. An out-of-memory exception is
				// rethrown as it is; anything else becomes an InvalidDataException that names the
				// inner exception's type and keeps that exception as its inner exception.
				var e=ae.Flatten().InnerException;
				if (e is OutOfMemoryException) throw e;
				throw new InvalidDataException(EncodedStringTable.cV()+(e==null?EncodedStringTable.cv():e.GetType().Name)+EncodedStringTable.cW(),e);
			}
		}
		else
		{
			for (int i=0; i<nbBuffers; i++) EncodeSection(wrapper.Segments[i],wrapper.Descending);
		}
	}

	static void EncodeSection(Section mcs, bool createMCSE_mustUseCompress)
	{
		// The CRC is taken over the uncompressed payload before that payload is dropped. Deflate
		// is tried only when compression is requested, the section is flagged and the payload is
		// non-empty, and its output is kept only if strictly smaller. Otherwise Checksum holds the
		// raw bytes, and Flags 0 marks them as stored uncompressed.
		mcs.Crc=ComputeCrc(mcs.Payload);
		if (createMCSE_mustUseCompress && mcs.Flags==1 && mcs.PayloadLength>0)
		{
			byte[] buf_local_comp=DeflateBytes(mcs.Payload);
			if (buf_local_comp.Length<mcs.PayloadLength)
			{
				mcs.Checksum=buf_local_comp;
			}
			else
			{
				mcs.Checksum=mcs.Payload;
				mcs.Flags=0;
			}
		}
		else
		{
			mcs.Checksum=mcs.Payload;
			mcs.Flags=0;
		}
		// PayloadLength keeps the uncompressed size. With Payload now null, EncodeSection must run
		// only once per section; a second call would pass a null Payload to ComputeCrc.
		mcs.Payload=null; // On a recopié le buffer dans mcs.Checksum
	}
}
