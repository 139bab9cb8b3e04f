/*
 * Turns a parsed sliced-print dataset into payload sections: a field section of per-instruction
 * columns, a metadata section of lines, commands, remainders and markers, and an optional
 * configuration section. For each field column, several delta encodings and a dictionary encoding
 * are sized by deflating a sample, and the smallest estimate is kept. When a non-lossless
 * precision is requested, X and Y columns may instead be quantized to 24-bit codes whose step
 * comes from the bed outline, with positions that keep raw values stored as exceptions. Values are
 * laid out as byte planes: byte k of every value sits in plane k, n bytes long. Each serializer
 * first computes the exact size, fills a buffer of that length, then checks that the final
 * position matches; the read methods must mirror the writers step for step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using App.Encoding;

public static partial class MeshCodec
{
	/// <summary>
	/// Etat de quantification 24 bits des champs X et Y, deduit de la forme du plateau.
	/// </summary>
	/// <param name="dataset">Dataset lu.</param>
	/// <returns>Etat.</returns>
	private static SectionState BuildSectionState(SlicedData dataset)
	{
		// A null dataset or null letter table gives zero-length per-field arrays, so the returned
		// state marks no column as quantized.
		int l = dataset == null || dataset.lettres == null ? 0 : dataset.lettres.Length;
		SectionState info = new SectionState();
		// Per field: BoolColumns marks a quantized column, LongColumns holds its minimum,
		// DoubleColumns its step, and DictionaryColumns maps a value's rank to its raw value for
		// exceptions.
		info.BoolColumns = new bool[l]; info.LongColumns = new long[l]; info.DoubleColumns = new double[l];
		info.DictionaryColumns = new Dictionary<int, long>[l];

		if (dataset == null) return info;
		Dictionary<string, string> parametres=dataset.Parametres();
		string t;
		// The outline is read under either of two parameter keys; if both are missing or the value
		// is blank, every column stays unquantized.
		if((!parametres.TryGetValue(EncodedStringTable.fa(),out t)&&!parametres.TryGetValue(EncodedStringTable.fB(),out t))||string.IsNullOrWhiteSpace(t)) return info;
		double minX=double.PositiveInfinity, minY=double.PositiveInfinity, maxX=double.NegativeInfinity, maxY=double.NegativeInfinity;
		// The outline is a comma list of at least three corners, each written as two numbers
		// joined by x or X, for example "0x0,200x0,200x150".
		string[] coins=t.Split(','); if(coins.Length<3) return info;
		foreach(string coin in coins)
		{
			string[] parties=coin.Trim().Split(new char[]{'x','X'});
			double x,y;
			// One malformed, NaN or infinite corner abandons quantization for the whole dataset.
			if(parties.Length!=2||!double.TryParse(parties[0],NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!double.TryParse(parties[1],NumberStyles.Float,CultureInfo.InvariantCulture,out y)||double.IsNaN(x)||double.IsNaN(y)||double.IsInfinity(x)||double.IsInfinity(y)) return info;
			minX=Math.Min(minX,x); maxX=Math.Max(maxX,x); minY=Math.Min(minY,y); maxY=Math.Max(maxY,y);
		}
		// For the outline above, lx is 200 and ly is 150; an outline with zero width or depth
		// returns here.
		double lx=maxX-minX, ly=maxY-minY, grille=Math.Max(lx,ly);
		if(!(lx>0)||!(ly>0)||double.IsInfinity(grille)) return info;
		// 16777215 is the largest 24-bit code, so a 200 mm bed gives a step of about 0.0000119 mm
		// per code.
		info.Geometry.bedWidthMm=lx; info.Geometry.bedDepthMm=ly; info.Geometry.stepXMm=lx/16777215.0; info.Geometry.stepYMm=ly/16777215.0; info.Geometry.stepMm=Math.Max(info.Geometry.stepXMm,info.Geometry.stepYMm);

		// compteur gives each field the rank of its next value; deborde flags X or Y columns whose
		// exceptions grew past the cap.
		int[] compteur=new int[l]; bool[] deborde=new bool[l];
		bool absolu=true, enMillimetres=true;
		// Minimums start at long.MaxValue so Math.Min finds them; only X and Y get an exception
		// dictionary, and the null dictionaries of other fields make the loop below skip them.
		for(int i=0;i<l;i++){ info.LongColumns[i]=long.MaxValue; if(dataset.lettres[i]=='X'||dataset.lettres[i]=='Y') info.DictionaryColumns[i]=new Dictionary<int,long>();}
		int curseurCommande=0, curseurTexte=0;
		// Line kind 3 consumes the next raw text line and kind 0 the next instruction; other kinds
		// use neither cursor, so both stay aligned with their arrays.
		for(int i=0;i<dataset.genreLigne.Length;i++)
		{
			if(dataset.genreLigne[i]==3)
			{
				string ligne=TextEncoding.GetString(dataset.lignesBrutes[curseurTexte++]).Trim().ToUpperInvariant();
				// Empty lines and lines starting with ';' are ignored; an optional N line number
				// and the spaces after it are skipped before the command word is scanned.
				if(ligne.Length>0&&ligne[0]!=';'){int p=0; if(ligne[0]=='N'){p=1; while(p<ligne.Length&&char.IsDigit(ligne[p]))p++; while(p<ligne.Length&&char.IsWhiteSpace(ligne[p]))p++;} int debut=p++; while(p<ligne.Length&&(char.IsDigit(ligne[p])||ligne[p]=='.'))p++;
					// Any other raw line whose word is not G, M or T followed by at least one
					// digit or dot stops quantization: fieldsNative is set and the state returns
					// with no column quantized.
					if(debut>=ligne.Length||p<=debut+1||(ligne[debut]!='G'&&ligne[debut]!='M'&&ligne[debut]!='T')){info.Geometry.fieldsNative=EncodedStringTable.CI();return info;} else ApplyMotionCode(ligne.Substring(debut,p-debut),ref absolu,ref enMillimetres);}
			}
			else if(dataset.genreLigne[i]==0)
			{
				int index=curseurCommande++;
				string commande=dataset.commandes[dataset.commandeParInstruction[index]];
				ApplyMotionCode(commande,ref absolu,ref enMillimetres);
				// Only values of instructions whose command matches one of four table entries, in
				// absolute millimetre mode, feed the minimum; every other X or Y value is kept raw
				// as an exception.
				bool absoluImpose=absolu&&enMillimetres&&(commande==EncodedStringTable.FP()||commande==EncodedStringTable.fb()||commande==EncodedStringTable.Fp()||commande==EncodedStringTable.fC());
				byte[] sequence=dataset.sequences[dataset.sequenceParInstruction[index]];
				for(int f=0;f<sequence.Length;f++)
				{
					int lettre=sequence[f];
					// The rank advances for every field, not just X and Y, so it always indexes
					// dataset.valeurs for that field.
					int rang=compteur[lettre]++;
					if(info.DictionaryColumns[lettre]!=null&&!deborde[lettre])
					{
						long v=dataset.valeurs[lettre][rang];
						if(absoluImpose)
							info.LongColumns[lettre]=Math.Min(info.LongColumns[lettre],v);
						else
						{
							info.DictionaryColumns[lettre].Add(rang,v);
							// The cap is a column's value count divided by 8, plus 64: 1000 values
							// allow 189 exceptions, and one more marks the column overflowing and
							// leaves it native.
							if(info.DictionaryColumns[lettre].Count>dataset.valeurs[lettre].Length/8+64)
							{
								deborde[lettre]=true; info.DictionaryColumns[lettre].Clear();
							}
						}
					}
				}
			}
		}
		for(int lettre=0;lettre<l;lettre++)
		{
			char nom=dataset.lettres[lettre];
			// Z is always listed as native; fields other than X, Y and Z are not listed in either
			// string.
			if(nom=='Z') info.Geometry.fieldsNative+=nom;
			else if(nom=='X'||nom=='Y')
			{
				long[] valeurs=dataset.valeurs[lettre];
				if(valeurs.Length==0) continue;
				long vmin=info.LongColumns[lettre];
				// The step is converted from millimetres to the field's stored integer units
				// through DecimalScales for its decimal count.
				double pas=(nom=='X'?info.Geometry.stepXMm:info.Geometry.stepYMm)*DecimalScales[dataset.decimales[lettre]];
				// 2^52 (4503599627370496) bounds the minimum and the full 24-bit span so both stay
				// exact in a double.
				bool reversible=!deborde[lettre]&&vmin>=-(1L<<52)&&vmin<=(1L<<52)&&pas>0&&pas*16777215<=4503599627370496.0;
				// Each non-exception value must map to a code from 0 to 16777215, and re-encoding
				// its decoded value must give the same code; the decoded value is the minimum plus
				// the rounded code times the step, so it can differ from the input by rounding.
				if(reversible) for(int i=0;i<valeurs.Length;i++) if(!info.DictionaryColumns[lettre].ContainsKey(i))
				{
					long u=valeurs[i]; if(u<-(1L<<52)||u>(1L<<52)){reversible=false;break;}
					double q=Math.Round((u-vmin)/pas,MidpointRounding.ToEven);
					if(q<0||q>16777215){reversible=false;break;}
					if(Math.Round(Math.Round(q*pas,MidpointRounding.ToEven)/pas,MidpointRounding.ToEven)!=q){reversible=false;break;}
				}
				// The step is stored even for native columns but only read when BoolColumns is
				// true.
				info.BoolColumns[lettre]=reversible; info.DoubleColumns[lettre]=pas;
				if(reversible) info.Geometry.fields24+=nom; else info.Geometry.fieldsNative+=nom;
			}
		}
		return info;
	}

	/// <summary>
	/// Updates the absolute/relative and millimetre/inch flags from a G word: first against four
	/// table entries, then, for zero-padded words such as G090, by number: 90 absolute, 91
	/// relative, 20 inches, 21 millimetres.
	/// </summary>
	private static void ApplyMotionCode(string commande,ref bool absolu,ref bool enMillimetres)
	{
		if(commande.Length<3||commande[0]!='G')return;
		if(commande==EncodedStringTable.fc())absolu=true;
		else if(commande==EncodedStringTable.fD())absolu=false;
		else if(commande==EncodedStringTable.fd())enMillimetres=false;
		else if(commande==EncodedStringTable.fE())enMillimetres=true;
		else if(commande.Length>3&&commande[1]=='0')
		{
			int nombre;
			if(commande.Length>=2&&commande[0]=='G'&&int.TryParse(commande.Substring(1),out nombre))
			{
				if(nombre==90)absolu=true;
				else if(nombre==91)absolu=false;
				else if(nombre==20)enMillimetres=false;
				else if(nombre==21)enMillimetres=true;
			}
		}
	}

	/// <summary>
	/// Unquantized columns are packed as plain longs of the given width; quantized ones become
	/// three 8-bit planes, low to high, each storing the wrapping byte difference from the previous
	/// value.
	/// </summary>
	private static void WriteDeltaSection(byte[] sortie,int offset,long[] valeurs,int largeur,SectionState info,int axe)
	{
		if(info==null||!info.BoolColumns[axe]){PackLongs(sortie,offset,valeurs,largeur);return;}
		int n=valeurs.Length; byte a=0,b=0,c=0;
		for(int i=0;i<n;i++)
		{
			// Exception positions write code 0, so their plane bytes follow the previous code; the
			// real value comes from the exception records.
			uint q=info.DictionaryColumns[axe].ContainsKey(i)?0:(uint)Math.Round((valeurs[i]-info.LongColumns[axe])/info.DoubleColumns[axe],MidpointRounding.ToEven);
			byte m=(byte)q,me=(byte)(q>>8),mn=(byte)(q>>16);
			// Example: codes 0x010203 then 0x010205 give low-plane bytes 0x03 and 0x02 and zero in
			// the two upper planes for the second value.
			sortie[offset+i]=(byte)(m-a);sortie[offset+n+i]=(byte)(me-b);sortie[offset+2*n+i]=(byte)(mn-c);a=m;b=me;c=mn;
		}
		offset+=3*n;
		int[] cles=System.Linq.Enumerable.ToArray(info.DictionaryColumns[axe].Keys);
		// Ranks are sorted because ReadDeltaSection rejects any rank that is not above the
		// previous one.
		Array.Sort(cles);
		// Each exception is a 12-byte record: a 32-bit rank, then the raw value as 64 bits.
		foreach(int i in cles){WriteInt32(i,sortie,offset);WriteUInt64((ulong)info.DictionaryColumns[axe][i],sortie,offset+4);offset+=12;}
	}

	/// <summary>
	/// Reverses WriteDeltaSection: running byte sums modulo 256 rebuild each 24-bit code, which is
	/// scaled by the step and added to the minimum.
	/// </summary>
	private static long[] ReadDeltaSection(byte[] source,int offset,int n,long vmin,double pas,int exceptions)
	{
		long[] resultat=new long[n];byte a=0,b=0,c=0;
		for(int i=0;i<n;i++)
		{
			a+=source[offset+i];b+=source[offset+n+i];c+=source[offset+2*n+i];
			uint q=a|((uint)b<<8)|((uint)c<<16);
			// checked turns a decoded value outside the long range into an OverflowException.
			resultat[i]=checked(vmin+(long)Math.Round(q*pas,MidpointRounding.ToEven));
		}
		offset+=3*n;int previousException=-1;
		for(int e=0;e<exceptions;e++)
		{
			// Ranks must be strictly increasing and below n; anything else is rejected as invalid
			// data.
			int i=ReadInt32(source,offset);if(i<=previousException||i>=n)throw new InvalidDataException(EncodedStringTable.fe());
			resultat[i]=(long)ReadUInt64(source,offset+4);offset+=12;previousException=i;
		}
		return resultat;
	}

	/// <summary>
	/// Racine entiere par defaut.
	/// </summary>
	/// <param name="valeur">Entier non signe.</param>
	/// <returns>Racine.</returns>
	private static long IntegerSqrt(ulong valeur)
	{
		if(valeur<2)return (long)valeur;
		// The double estimate can be off for large inputs, so the two loops correct it down, then
		// up; for 26 the result is 5.
		ulong racine=(ulong)Math.Sqrt((double)valeur);
		while(racine*racine>valeur)racine--;
		while(((racine+1)*(racine+1))<=valeur)racine++;
		return (long)racine;
	}

	/// <summary>
	/// Longueur entiere du deplacement. Les deltas hors plage sortent en 0.
	/// </summary>
	/// <param name="dx">Delta X.</param>
	/// <param name="dy">Delta Y.</param>
	/// <returns>Longueur ou 0.</returns>
	private static int ComputeHypotenuse(long dx, long dy)
	{
		// Bounding each delta to 2^30 keeps the sum of squares below 2^61, so it fits the ulong
		// and the root fits an int; 3 and 4 give 5.
		if(dx>1073741824||dx<-1073741824||dy>1073741824||dy<-1073741824)return 0;
		return (int)IntegerSqrt((ulong)(dx*dx+dy*dy));
	}

	/// <summary>
	/// Prediction par le rapport B/b memorise.
	/// </summary>
	/// <param name="residu">Longueur du deplacement.</param>
	/// <param name="etat">Etat du rapport.</param>
	/// <returns>Valeur predite.</returns>
	private static long ScaleByRatio(int residu,ref DeltaCursor etat)
	{
		// No prediction is made for a non-positive length or before a positive ratio is stored;
		// capping B to the int range keeps B times the int length inside a long.
		if(residu<=0||etat.b<=0||etat.B<=0||etat.B>2147483647)return 0;
		// Integer division truncates toward zero: B 10, b 4 and length 6 predict 15.
		return etat.B*residu/etat.b;
	}

	/// <summary>
	/// Memorise le rapport B/b si les deux termes sont positifs.
	/// </summary>
	private static void SetRatio(long B,int b,ref DeltaCursor etat)
	{
		// Zero lengths and non-positive values leave the previous ratio in place.
		if(b>0&&B>0)
		{
			etat.B=B;etat.b=b;
		}
	}

	/// <summary>
	/// Mode 0 codes the change from the previous value, mode 1 the change of that change, mode 3
	/// the change minus a ratio prediction from the move length, and mode 4 the value minus that
	/// prediction; every residual goes through ZigZagEncode.
	/// </summary>
	private static ulong EncodeDelta(byte bits,long dx,int residu,ref DeltaCursor etat)
	{
		ulong magnitude;
		switch(bits)
		{
		case 1:
			// Example for mode 1: values 10, 20, 30 have changes 10, 10, 10, so the residuals
			// before zigzag are 10, 0, 0.
			long d1=dx-etat.A;magnitude=ZigZagEncode(d1-etat.a);etat.a=d1;etat.A=dx;
			break;
		case 3:
			// The prediction must use the ratio from earlier values, so ScaleByRatio runs before
			// SetRatio here and in DecodeDelta.
			long valeur=dx-etat.A;etat.A=dx;magnitude=ZigZagEncode(valeur-ScaleByRatio(residu,ref etat));
			SetRatio(valeur,residu,ref etat);break;
		case 4:
			magnitude=ZigZagEncode(dx-ScaleByRatio(residu,ref etat));SetRatio(dx,residu,ref etat);break;
		default:magnitude=ZigZagEncode(dx-etat.A);etat.A=dx;break;
		}
		return magnitude;
	}

	/// <summary>
	/// Miroir exact du codage des deltas.
	/// </summary>
	private static long DecodeDelta(byte bits,ulong somme,int residu,ref DeltaCursor etat)
	{
		// Each case rebuilds the value and updates the cursor exactly as EncodeDelta did; mode 2
		// is never passed here because dictionary columns are decoded separately.
		switch(bits)
		{
		case 1:
			long a1=etat.a+ZigZagDecode(somme),p1=etat.A+a1;
			etat.a=a1;etat.A=p1;return p1;
		case 3:
			long r=ScaleByRatio(residu,ref etat)+ZigZagDecode(somme);
			long p2=etat.A+r;etat.A=p2;SetRatio(r,residu,ref etat);return p2;
		case 4:
			long s=ScaleByRatio(residu,ref etat)+ZigZagDecode(somme);
			SetRatio(s,residu,ref etat);return s;
		default:
			long p0=etat.A+ZigZagDecode(somme);etat.A=p0;return p0;
		}
	}

	/// <summary>
	/// For each instruction, finds the XY distance from the previous position to this one and gives
	/// it to every active field value the instruction carries; the decimales argument supplies each
	/// field's value count, because the caller passes the counts there.
	/// </summary>
	private static int[][] BuildSegmentDeltas(byte[][] sequences,int[] sequenceParInstruction,long[][] valeurs,int[] decimales,int champX,int champY,bool[] actifs)
	{
		int nbChamps=decimales.Length;
		int[][] resultat=new int[nbChamps][];
		for(int i=0;i<nbChamps;i++)if(actifs[i])resultat[i]=new int[decimales[i]];
		int[] etats=new int[nbChamps];
		long jumpX=0,jumpY=0;
		foreach(int sequenceCourante in sequenceParInstruction)
		{
			byte[] sequence=sequences[sequenceCourante];
			// An axis the instruction does not set keeps its previous position.
			long valeurX=jumpX,valeurY=jumpY;
			for(int p=0;p<sequence.Length;p++){int champCourant=sequence[p];if(champCourant==champX)valeurX=valeurs[champCourant][etats[champCourant]];else if(champCourant==champY)valeurY=valeurs[champCourant][etats[champCourant]];}
			// An instruction that does not move gets length 0, which turns off the ratio
			// prediction for its values.
			int jump=valeurX!=jumpX||valeurY!=jumpY?ComputeHypotenuse(valeurX-jumpX,valeurY-jumpY):0;
			// Ranks advance for inactive fields too, so every field stays in step with its value
			// array.
			for(int p=0;p<sequence.Length;p++){int champCourant=sequence[p];if(actifs[champCourant])resultat[champCourant][etats[champCourant]]=jump;etats[champCourant]++;}
			jumpX=valeurX;jumpY=valeurY;
		}
		return resultat;
	}

	/// <summary>
	/// Taille deflatee des octets entrelaces.
	/// </summary>
	private static long MeasureCompressedSize(ulong[] valeurs,int n,int octetsUtiles)
	{
		// The bytes use the same plane layout as the writers, so the deflated length estimates the
		// final compressed size.
		if(n==0)return 0;
		byte[] octets=new byte[n*octetsUtiles];
		for(int i=0;i<n;i++){ulong v=valeurs[i];for(int p=0,offset=i;p<octetsUtiles;p++){octets[offset]=(byte)(v>>(8*p));offset+=n;}}
		// leaveOpen is true so the memory stream can still be read after the deflate stream is
		// disposed and flushed.
		using(MemoryStream out_=new MemoryStream(octets.Length/2+64)){using(DeflateStream flux=new DeflateStream(out_,CompressionLevel.Fastest,true)){flux.Write(octets,0,octets.Length);}return out_.Length;}
	}

	private static int[] BuildSampleIndices(int n,out int echantillons){
		// Up to 262144 values, the whole column is sampled from one window starting at 0.
		if(n<=262144){echantillons=n;return new int[1];}
		int[] entrees=new int[8];
		// Larger columns use eight 32768-value windows whose starts spread from 0 to n minus
		// 32768; for 1,000,000 values they are 0, 138176, and so on up to 967232, and the spacing
		// keeps them from overlapping.
		for(int i=0;i<8;i++)entrees[i]=(int)((long)i*(n-32768)/7);
		echantillons=262144;return entrees;
	}

	private static BlockIndex BuildCandidateEncoding(byte mode,long[] valeurs,int[] residus,int[] debuts,int echantillons)
	{
		// The whole column is encoded to find the largest output, which sets the byte width, while
		// only values inside the sample windows are kept for measuring.
		int n=valeurs.Length;ulong valeurMaximale=0;DeltaCursor etat=default(DeltaCursor);
		ulong[] mesures=new ulong[echantillons];int nbMesures=0;int segment=0;
		int debut=debuts[0],fin=debuts[0]+(echantillons==n?n:32768);
		for(int i=0;i<n;i++)
		{
			ulong valeur=EncodeDelta(mode,valeurs[i],residus==null?0:residus[i],ref etat);
			if(valeur>valeurMaximale)valeurMaximale=valeur;
			if(i>=debut)
			{
				if(i<fin)mesures[nbMesures++]=valeur;
				else
				{
					segment++;
					if(segment<debuts.Length)
					{
						debut=debuts[segment];fin=debut+32768;
						// A value that ends one window can be the first of the next, so it is
						// recorded at once.
						if(i>=debut&&i<fin)mesures[nbMesures++]=valeur;
					}
					else debut=int.MaxValue;
				}
			}
		}
		BlockIndex resultat=new BlockIndex();
		resultat.Kind=mode;resultat.Index=GetVarintByteCount(valeurMaximale);
		// The sample's compressed size is scaled up to the full column: 50000 bytes for 262144
		// samples of a 1,048,576-value column estimates 200000.
		resultat.Offset=nbMesures==0?0:MeasureCompressedSize(mesures,nbMesures,resultat.Index)*n/nbMesures;
		return resultat;
	}

	private static BlockIndex BuildDictionaryEncoding(long[] valeurs,int[] debuts,int echantillons)
	{
		int n=valeurs.Length;if(n<2)return null;
		HashSet<long> distinctes=new HashSet<long>();int total=0;
		// Counts distinct values in the sample windows first, which is cheaper than scanning the
		// whole column.
		for(int s=0;s<debuts.Length;s++)for(int fin=Math.Min(n,debuts[s]+(echantillons==n?n:32768)),i=debuts[s];i<fin;i++){distinctes.Add(valeurs[i]);total++;}
		// A sample more than half distinct, or a column with more than n/2 distinct values, gives
		// no dictionary candidate.
		if(distinctes.Count>total/2)return null;
		int maxDistinctes=n/2;
		for(int i=0;i<n;i++){distinctes.Add(valeurs[i]);if(distinctes.Count>maxDistinctes)return null;}
		// Keys are sorted ascending, which ReadEncodedSection checks strictly when decoding.
		long[] cles=new long[distinctes.Count];distinctes.CopyTo(cles);Array.Sort(cles);
		Dictionary<long,int> position=new Dictionary<long,int>(cles.Length);
		for(int i=0;i<cles.Length;i++)position[cles[i]]=i;
		int[] usage=new int[n];
		for(int i=0;i<n;i++)usage[i]=position[valeurs[i]];
		BlockIndex resultat=new BlockIndex();
		// Kind 2 marks a dictionary; Indices holds each value's key position and Offsets the
		// sorted keys.
		resultat.Kind=2;resultat.Index=GetByteCount(cles.Length-1);resultat.Indices=usage;resultat.Offsets=cles;resultat.Count=ComputeBitWidth(cles);
		ulong[] echantillon=new ulong[echantillons];int k=0;
		for(int s=0;s<debuts.Length;s++)for(int fin=Math.Min(n,debuts[s]+(echantillons==n?n:32768)),i=debuts[s];i<fin;i++)echantillon[k++]=(ulong)usage[i];
		ulong[] deltasCles=new ulong[cles.Length];DeltaCursor etat=default(DeltaCursor);
		for(int i=0;i<cles.Length;i++)deltasCles[i]=EncodeDelta(0,cles[i],0,ref etat);
		// The estimate adds the scaled index size, 5 header bytes for the key count and key width,
		// and the deflated key deltas.
		resultat.Offset=(k==0?0:MeasureCompressedSize(echantillon,k,resultat.Index)*n/k)+5+MeasureCompressedSize(deltasCles,deltasCles.Length,resultat.Count);
		return resultat;
	}

	/// <summary>
	/// Retient le codage le plus court parmi les candidats mesures.
	/// </summary>
	private static BlockIndex SelectBestEncoding(long[] valeurs,int[] residus)
	{
		int n=valeurs.Length;int echantillons;
		int[] debuts=BuildSampleIndices(n,out echantillons);
		// Mode 0 is the baseline; with fewer than two values no other candidate is tried.
		BlockIndex meilleur=BuildCandidateEncoding(0,valeurs,null,debuts,echantillons);
		if(n<2)return meilleur;
		BlockIndex candidat=BuildCandidateEncoding(1,valeurs,null,debuts,echantillons);
		// Only a strictly smaller estimate replaces the current choice, so ties keep the earlier
		// candidate.
		if(candidat.Offset<meilleur.Offset)meilleur=candidat;
		candidat=BuildDictionaryEncoding(valeurs,debuts,echantillons);
		if(candidat!=null&&candidat.Offset<meilleur.Offset)meilleur=candidat;
		// The ratio modes need move lengths, so they are tried only when residuals exist.
		if(residus!=null)
		{
			candidat=BuildCandidateEncoding(3,valeurs,residus,debuts,echantillons);
			if(candidat.Offset<meilleur.Offset)meilleur=candidat;
			candidat=BuildCandidateEncoding(4,valeurs,residus,debuts,echantillons);
			if(candidat.Offset<meilleur.Offset)meilleur=candidat;
		}
		return meilleur;
	}

	private static void WriteEncodedSection(byte[] sortie,int offset,long[] valeurs,int[] residus,BlockIndex choix)
	{
		int n=valeurs.Length;int largeur=choix.Index;
		if(choix.Kind==2)
		{
			// A dictionary column writes index planes first, then the keys right after them.
			PackInts(sortie,offset,choix.Indices,largeur);
			PackLongs(sortie,offset+largeur*n,choix.Offsets,choix.Count);
			return;
		}
		// A fresh cursor per column matches the fresh cursor the reader starts with.
		DeltaCursor etat=default(DeltaCursor);
		for(int i=0;i<n;i++)
		{
			ulong valeur=EncodeDelta(choix.Kind,valeurs[i],residus==null?0:residus[i],ref etat);
			int p=offset+i;
			// Byte o of value i goes to offset plus i plus o times n.
			for(int o=0;o<largeur;o++){sortie[p]=(byte)(valeur>>8*o);p+=n;}
		}
	}

	private static long[] ReadEncodedSection(byte[] source,int offset,int n,int largeur,byte mode,int[] residus,int nbCles,int largeurCles)
	{
		if(mode==2)
		{
			int[] usage=UnpackInts(source,offset,n,largeur,nbCles);
			long[] cles=UnpackDeltaLongs(source,offset+largeur*n,nbCles,largeurCles);
			// Keys that are not strictly increasing are rejected as invalid data.
			for(int i=1;i<nbCles;i++)if(cles[i-1]>=cles[i])throw new InvalidDataException(EncodedStringTable.fF());
			long[] valeurs=new long[n];
			for(int i=0;i<n;i++)valeurs[i]=cles[usage[i]];
			return valeurs;
		}
		long[] resultat=UnpackLongs(source,offset,n,largeur);
		DeltaCursor etat=default(DeltaCursor);
		// Values are decoded in the same order and with the same residuals as at encoding, since
		// each step depends on the cursor left by the one before.
		for(int i=0;i<n;i++)resultat[i]=DecodeDelta(mode,(ulong)resultat[i],residus==null?0:residus[i],ref etat);
		return resultat;
	}

	/// <summary>
	/// Section G : champs des instructions, un codage par colonne.
	/// </summary>
	private static byte[] SerializeSectionBlock(SlicedData dataset,GeometryPrecisionTarget precision=GeometryPrecisionTarget.Lossless)
	{
		// Builds the field section: instruction count, field count, per-field descriptors, the
		// sequence table, the packed sequence id of each instruction, then each field's data area.
		SectionBuilder constructeur=new SectionBuilder();
		constructeur.aag=dataset;
		int nbInstructions=dataset.nbInstructions;
		int nbChamps=dataset.lettres.Length;
		int nbSequences=dataset.sequences.Length;
		// Lossless output skips quantization, so no column is quantized.
		constructeur.aae=precision==GeometryPrecisionTarget.Lossless?null:BuildSectionState(dataset);
		int largeurSequence=GetByteCount(nbSequences-1);
		// Fixed part: 5 bytes of counts, 8 descriptor bytes per field, 2 bytes of sequence count,
		// 1 width byte, and the packed sequence ids.
		long taille=5L+8L*nbChamps+2L+1L+(long)largeurSequence*nbInstructions;
		for(int s=0;s<nbSequences;s++)taille+=1+dataset.sequences[s].Length;
		int champX=-1,champY=-1;
		for(int c=0;c<nbChamps;c++)
		{
			if(dataset.lettres[c]=='X'&&champX<0)champX=c;
			else if(dataset.lettres[c]=='Y'&&champY<0)champY=c;
		}
		int[] nbValeurs=new int[nbChamps];
		constructeur.aah=new bool[nbChamps];
		for(int c=0;c<nbChamps;c++)
		{
			nbValeurs[c]=dataset.valeurs[c].Length;
			// Move-length residuals apply only when both X and Y exist, and only to other
			// non-empty, unquantized fields.
			constructeur.aah[c]=champX>=0&&champY>=0&&c!=champX&&c!=champY&&nbValeurs[c]>0&&(constructeur.aae==null||!constructeur.aae.BoolColumns[c]);
		}
		constructeur.aai=champX>=0&&champY>=0?BuildSegmentDeltas(dataset.sequences,dataset.sequenceParInstruction,dataset.valeurs,nbValeurs,champX,champY,constructeur.aah):null;
		constructeur.aaf=new BlockIndex[nbChamps];
		constructeur.aaj=new Action<int>(constructeur.A);
		// Work per field runs through Parallel.For when _v7SectionsParallel is set and there are
		// at least two fields, otherwise in field order.
		if(_v7SectionsParallel&&nbChamps>1)Parallel.For(0,nbChamps,new Action<int>(constructeur.a));
		else for(int c=0;c<nbChamps;c++)constructeur.aaj(c);
		for(int c=0;c<nbChamps;c++)
		{
			// A quantized column takes 20 header bytes, 12 per exception and 3 per value, matching
			// WriteDeltaSection.
			if(constructeur.aae!=null&&constructeur.aae.BoolColumns[c])taille+=20L+12L*constructeur.aae.DictionaryColumns[c].Count+3L*nbValeurs[c];
			else
			{
				taille+=(long)constructeur.aaf[c].Index*nbValeurs[c];
				if(constructeur.aaf[c].Kind==2)taille+=5L+(long)constructeur.aaf[c].Count*constructeur.aaf[c].Offsets.Length;
			}
		}
		// The buffer is indexed by int, so a larger section is refused.
		if(taille>int.MaxValue)throw new InvalidDataException(EncodedStringTable.ff());
		byte[] sortie=new byte[taille];
		constructeur.aak=sortie;
		int position=0;
		WriteInt32(nbInstructions,sortie,position);position+=4;
		sortie[position++]=(byte)nbChamps;
		StringBuilder diagnostic=new StringBuilder();
		for(int c=0;c<nbChamps;c++)
		{
			bool quantifie=constructeur.aae!=null&&constructeur.aae.BoolColumns[c];
			sortie[position]=(byte)dataset.lettres[c];
			// Decimals sit in the low four bits and the field format in the high bits.
			sortie[position+1]=(byte)(dataset.decimales[c]|dataset.formatChamp[c]<<4);
			// 131 in the width byte marks a quantized column, whose 20-byte header follows the
			// descriptor.
			sortie[position+2]=quantifie?(byte)131:(byte)constructeur.aaf[c].Index;
			sortie[position+3]=constructeur.aaf[c].Kind;
			WriteInt32(nbValeurs[c],sortie,position+4);
			position+=8;
			if(quantifie)
			{
				WriteUInt64((ulong)constructeur.aae.LongColumns[c],sortie,position);
				WriteUInt64((ulong)BitConverter.DoubleToInt64Bits(constructeur.aae.DoubleColumns[c]),sortie,position+8);
				WriteInt32(constructeur.aae.DictionaryColumns[c].Count,sortie,position+16);
				position+=20;
			}
			else if(constructeur.aaf[c].Kind==2)
			{
				WriteInt32(constructeur.aaf[c].Offsets.Length,sortie,position);
				sortie[position+4]=(byte)constructeur.aaf[c].Count;
				position+=5;
			}
			if(c>0)diagnostic.Append(' ');
			// Each field adds letter:kind to the diagnostic text kept in _gc_dernierCodage.
			diagnostic.Append(dataset.lettres[c]).Append(':').Append(quantifie?EncodedStringTable.fG():constructeur.aaf[c].Kind.ToString());
		}
		WriteInt16(nbSequences,sortie,position);position+=2;
		for(int s=0;s<nbSequences;s++)
		{
			sortie[position++]=(byte)dataset.sequences[s].Length;
			Buffer.BlockCopy(dataset.sequences[s],0,sortie,position,dataset.sequences[s].Length);
			position+=dataset.sequences[s].Length;
		}
		sortie[position++]=(byte)largeurSequence;
		PackInts(sortie,position,dataset.sequenceParInstruction,largeurSequence);
		position+=largeurSequence*nbInstructions;
		// Start offsets are found with the same sizes as the size loop, so the field data areas do
		// not overlap and position should end at the buffer's length.
		constructeur.aal=new int[nbChamps];
		for(int c=0;c<nbChamps;c++)
		{
			constructeur.aal[c]=position;
			if(constructeur.aae!=null&&constructeur.aae.BoolColumns[c])position+=3*nbValeurs[c]+12*constructeur.aae.DictionaryColumns[c].Count;
			else
			{
				position+=constructeur.aaf[c].Index*nbValeurs[c];
				if(constructeur.aaf[c].Kind==2)position+=constructeur.aaf[c].Count*constructeur.aaf[c].Offsets.Length;
			}
		}
		constructeur.aam=new Action<int>(constructeur.B);
		if(_v7SectionsParallel&&nbChamps>1)Parallel.For(0,nbChamps,new Action<int>(constructeur.b));
		else for(int c=0;c<nbChamps;c++)constructeur.aam(c);
		// A mismatch means the size computation and the layout disagree.
		if(position!=sortie.Length)throw new InvalidDataException(EncodedStringTable.fg());
		_gc_dernierCodage=diagnostic.ToString();
		return sortie;
	}

	/// <summary>
	/// Section M : lignes, commandes, restes et marqueurs.
	/// </summary>
	private static byte[] SerializeMetadataBlock(SlicedData dataset)
	{
		int nbLignes=dataset.nbLignes;
		int nbInstructions=dataset.nbInstructions;
		int nbMarqueursLigne=dataset.marqueurParLigne.Length;
		int nbValeursMarqueur=dataset.marqueurValeurs.Length;
		byte[][] commandes=new byte[dataset.commandes.Length][];
		byte[][] restes=new byte[dataset.restes.Length][];
		byte[][] marqueurs=new byte[dataset.marqueurs.Length][];
		// 31 fixed bytes of counts and widths, plus one kind byte per line.
		long taille=27+nbLignes+4;
		for(int i=0;i<commandes.Length;i++)
		{
			commandes[i]=TextEncoding.GetBytes(dataset.commandes[i]);
			// String lengths are written as 16-bit values, so longer entries are refused.
			if(commandes[i].Length>65535)throw new InvalidDataException(EncodedStringTable.fH());
			taille+=2+commandes[i].Length;
		}
		for(int i=0;i<restes.Length;i++)
		{
			restes[i]=TextEncoding.GetBytes(dataset.restes[i]);
			if(restes[i].Length>65535)throw new InvalidDataException(EncodedStringTable.fh());
			taille+=2+restes[i].Length;
		}
		for(int i=0;i<marqueurs.Length;i++)
		{
			marqueurs[i]=TextEncoding.GetBytes(dataset.marqueurs[i]);
			if(marqueurs[i].Length>65535)throw new InvalidDataException(EncodedStringTable.fI());
			taille+=4+marqueurs[i].Length;
		}
		for(int i=0;i<dataset.lignesBrutes.Length;i++)taille+=4+dataset.lignesBrutes[i].Length;
		int largeurCommande=GetByteCount(commandes.Length-1);
		int largeurReste=GetByteCount(restes.Length-1);
		int largeurMarqueur=GetByteCount(marqueurs.Length-1);
		ulong[] deltas=new ulong[nbValeursMarqueur];
		ulong deltaMax=0;
		// Marker values are delta-coded separately per marker, each starting from 0; only markers
		// with a non-zero format carry values, taken in line order. A marker with values 100 and
		// 105 gives deltas 100 and 5 before zigzag.
		long[] precedent=new long[dataset.marqueurs.Length];
		int curseur=0;
		for(int ligne=0;ligne<nbMarqueursLigne;ligne++)
		{
			int marqueur=dataset.marqueurParLigne[ligne];
			if(dataset.marqueurFormat[marqueur]!=0)
			{
				long valeur=dataset.marqueurValeurs[curseur];
				ulong delta=ZigZagEncode(valeur-precedent[marqueur]);
				precedent[marqueur]=valeur;
				deltas[curseur++]=delta;
				if(delta>deltaMax)deltaMax=delta;
			}
		}
		// The width fits the largest delta, so every delta uses the same number of bytes.
		int largeurValeur=GetVarintByteCount(deltaMax);
		taille+=(long)largeurCommande*nbInstructions+(long)largeurReste*nbInstructions+(long)largeurMarqueur*nbMarqueursLigne+(long)largeurValeur*nbValeursMarqueur;
		if(taille>int.MaxValue)throw new InvalidDataException(EncodedStringTable.fi());
		byte[] sortie=new byte[taille];
		int position=0;
		WriteInt32(nbLignes,sortie,position);position+=4;
		WriteInt32(nbInstructions,sortie,position);position+=4;
		sortie[position++]=(byte)(dataset.finSansSautDeLigne?1:0);
		WriteInt16(commandes.Length,sortie,position);position+=2;
		for(int i=0;i<commandes.Length;i++)
		{
			WriteInt16(commandes[i].Length,sortie,position);position+=2;
			Buffer.BlockCopy(commandes[i],0,sortie,position,commandes[i].Length);
			position+=commandes[i].Length;
		}
		WriteInt32(restes.Length,sortie,position);position+=4;
		for(int i=0;i<restes.Length;i++)
		{
			WriteInt16(restes[i].Length,sortie,position);position+=2;
			Buffer.BlockCopy(restes[i],0,sortie,position,restes[i].Length);
			position+=restes[i].Length;
		}
		WriteInt32(marqueurs.Length,sortie,position);position+=4;
		for(int i=0;i<marqueurs.Length;i++)
		{
			sortie[position]=dataset.marqueurFormat[i];
			sortie[position+1]=dataset.marqueurDecimales[i];
			// Each marker has a 4-byte header: format, decimals and a 16-bit name length.
			WriteInt16(marqueurs[i].Length,sortie,position+2);
			position+=4;
			Buffer.BlockCopy(marqueurs[i],0,sortie,position,marqueurs[i].Length);
			position+=marqueurs[i].Length;
		}
		WriteInt32(dataset.lignesBrutes.Length,sortie,position);position+=4;
		for(int i=0;i<dataset.lignesBrutes.Length;i++)
		{
			WriteInt32(dataset.lignesBrutes[i].Length,sortie,position);position+=4;
			Buffer.BlockCopy(dataset.lignesBrutes[i],0,sortie,position,dataset.lignesBrutes[i].Length);
			position+=dataset.lignesBrutes[i].Length;
		}
		sortie[position++]=(byte)largeurCommande;
		sortie[position++]=(byte)largeurReste;
		sortie[position++]=(byte)largeurMarqueur;
		sortie[position++]=(byte)largeurValeur;
		// One kind byte per line, in line order, as read by the instruction and raw-line cursors.
		Buffer.BlockCopy(dataset.genreLigne,0,sortie,position,nbLignes);
		position+=nbLignes;
		PackInts(sortie,position,dataset.commandeParInstruction,largeurCommande);
		position+=largeurCommande*nbInstructions;
		PackInts(sortie,position,dataset.resteParInstruction,largeurReste);
		position+=largeurReste*nbInstructions;
		PackInts(sortie,position,dataset.marqueurParLigne,largeurMarqueur);
		position+=largeurMarqueur*nbMarqueursLigne;
		WriteInt32(nbValeursMarqueur,sortie,position);position+=4;
		PackUlongs(sortie,position,deltas,largeurValeur);
		position+=largeurValeur*nbValeursMarqueur;
		// A mismatch means the size computation and the layout disagree.
		if(position!=sortie.Length)throw new InvalidDataException(EncodedStringTable.fJ());
		return sortie;
	}

	/// <summary>
	/// Section K : configuration du trancheur, ou null si absente.
	/// </summary>
	private static byte[] SerializeConfiguration(SlicedData dataset)
	{
		// An absent or empty configuration returns null, so no configuration section is added.
		if(dataset.configuration==null||dataset.configuration.Length==0)return null;
		return TextEncoding.GetBytes(string.Join(EncodedStringTable.bL(),dataset.configuration));
	}

	private static List<Section> BuildPayloadParts(SlicedData dataset,GeometryPrecisionTarget precision=GeometryPrecisionTarget.Lossless)
	{
		// Validation runs before any section is built.
		ValidateData(dataset);
		List<Section> sections=new List<Section>(3);
		// Section ids 71, 77 and 75 are the ASCII codes of G, M and K, which name the field,
		// metadata and configuration sections.
		sections.Add(CreateEncodedSection(71,SerializeSectionBlock(dataset,precision),true));
		sections.Add(CreateEncodedSection(77,SerializeMetadataBlock(dataset),true));
		byte[] configuration=SerializeConfiguration(dataset);
		if(configuration!=null)sections.Add(CreateEncodedSection(75,configuration,true));
		return sections;
	}
}
