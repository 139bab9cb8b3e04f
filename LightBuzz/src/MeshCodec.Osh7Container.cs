/*
 * Writes and reads the OSH7 mesh container. BuildSections turns per-submesh geometry and
 * attributes into an ordered list of typed sections, and CompressSections stores each one deflated
 * where that is smaller. EncodeFile then lays out a plain header, a fixed body header, one record
 * per submesh followed by its sections, and then the shared combined-geometry and instance
 * sections, and passes the buffer to Encryption_GTR.Encrypt with the header length as offset.
 * DecodeFileCore walks the same layout in the same order, checking counts and section kinds before
 * decoding sections in parallel or serially and handing them to DecodeSections. Section order is
 * the contract between both sides: per-submesh sections counted by a one-byte field, then tail
 * spans counted by ColumnCount.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using System.Threading.Tasks;
using App.Encoding;

public static partial class MeshCodec
{
    /// <summary>
    /// Builds the section list and per-submesh tables that EncodeFile serializes. Optional arrays
    /// may be null or shorter than vertices; a missing entry just skips that attribute. clePaire is
    /// indexed directly, so it needs an entry for every submesh. Sections are appended per submesh
    /// in a fixed order (geometry when not combined, colors, normals, material, group, UVs, bone
    /// weights), then the combined vertex planes and group triangle sections, then the instance
    /// section.
    /// </summary>
    private static DecodeTables BuildSections(
        Vector3[][] vertices,
        int[][] triangles,
        Color[][] couleurs,
        Dictionary<string, Vector3>[] normalesSommets,
        Vector2[][] uvs1,
        byte[][] boneWeights,
        string[] materialId,
        cle_enum[] clePaire,
        string[] group,
        osh_instance[] instance,
        bool compress,
        bool optimizeGeometry,
        bool encodeSections,
        bool preserveExtendedSlot = false,
        bool exactPointSections = false,
        bool optimizeConnectivity = false,
        GeometryPrecisionTarget geometryTarget = GeometryPrecisionTarget.Lossless)
    {
        int nbOsh=vertices.Length;
        long totalInputVertices=0;
        // Null submesh vertex arrays count as zero; the long total feeds both the combine decision
        // and the combined-geometry size check.
        for(int i=0;i<nbOsh;i++)totalInputVertices+=vertices[i]==null?0:vertices[i].Length;
        // These three arrays exist only with preserveExtendedSlot; they then carry normals,
        // material ids and group names outside the section list, and stay null otherwise, as do
        // the DecodeTables fields built from them.
        byte[][] wireTextureWeightsByOsh=preserveExtendedSlot?new byte[nbOsh][]:null;
        byte[][] wireMaterialIdsByOsh=preserveExtendedSlot?new byte[nbOsh][]:null;
        byte[][] wireNormalIndicesByOsh=preserveExtendedSlot?new byte[nbOsh][]:null;
        long averageInputVertices=nbOsh>0?totalInputVertices/nbOsh:0;

        // Submeshes share one vertex and triangle stream when instances are given, or when
        // connectivity optimization is on, there are several submeshes and they are small on
        // average; exactPointSections keeps them separate. Example: 4 submeshes of 100 vertices
        // each combine only if 100 is below _v8SeuilGroupementSommets.
        bool combineSubmeshes=!exactPointSections && (instance!=null || (optimizeConnectivity && nbOsh>1 && averageInputVertices<_v8SeuilGroupementSommets));
        byte groupFlag=(byte)(combineSubmeshes?1:0);
        // Combined triangle data is split into at most eight groups: 3 submeshes give 3 groups, 20
        // give 8.
        int nbTotalGroups=combineSubmeshes?(nbOsh<8?nbOsh:8):0;

        // The capacity is only an initial size; the list grows if a submesh emits more sections.
        List<Section> sections=new List<Section>(nbOsh*4+12+nbTotalGroups+1);
        int[] emittedPerSubmesh=new int[nbOsh];
        short[] encodedCleIndices=new short[nbOsh];
        int[] vertexCountBySubmesh=new int[nbOsh];
        int[] triangleCountBySubmesh=new int[nbOsh];
        Vector3[][] verticesBySubmesh=new Vector3[nbOsh][];
        int[][] trianglesBySubmesh=new int[nbOsh][];
        for(int m=0;m<nbOsh;m++)
        {
            // Null vertex or triangle arrays become empty ones, so zero counts are written and the
            // geometry sections still exist.
            Vector3[] sv=vertices[m]??new Vector3[0];
            int[] st=(triangles!=null&&m<triangles.Length?triangles[m]:null)??new int[0];
            Color[] sc=couleurs!=null&&m<couleurs.Length?couleurs[m]:null;
            Dictionary<string,Vector3> sn=normalesSommets!=null&&m<normalesSommets.Length?normalesSommets[m]:null;
            Vector2[] su=uvs1!=null&&m<uvs1.Length?uvs1[m]:null;
            byte[] sb=boneWeights!=null&&m<boneWeights.Length?boneWeights[m]:null;
            string sm=materialId!=null&&m<materialId.Length?materialId[m]:null;
            string sg=group!=null&&m<group.Length?group[m]:null;

            // The per-submesh metadata recorded here is written later in EncodeFile's 11-byte
            // submesh record.
            encodedCleIndices[m]=GetKeyCode(clePaire[m]);
            vertexCountBySubmesh[m]=sv.Length;
            triangleCountBySubmesh[m]=st.Length;
            verticesBySubmesh[m]=sv;
            trianglesBySubmesh[m]=st;

            // Snapshot of the list size, so the number of sections this submesh adds can be
            // counted at the end of the iteration.
            int emitted=sections.Count;

            // Combined meshes carry their geometry in the shared tail sections instead; the
            // decoder rejects per-submesh geometry sections when the group flag is set.
            if(!combineSubmeshes)
            {
                if(optimizeGeometry)
                {
                    byte[] optimizedPayload=null;
                    if(exactPointSections)
                    {
                        // Only the Target_0_03mm target gives 0.03 mm; every other target,
                        // including Lossless, uses 0.0005 mm.
                        double precisionMm=geometryTarget==GeometryPrecisionTarget.Target_0_03mm?0.03:0.0005;
                        bool planarNormalsValid;
                        double planarNormalHorizontalMm;
                        ChooseDeltaMode(sv,precisionMm,out planarNormalsValid,out planarNormalHorizontalMm);
                        bool optimizedValid;
                        double optimizedMaxErrorMm;
                        optimizedPayload=EncodeMesh(
                            sv,planarNormalHorizontalMm,planarNormalsValid,
                            out optimizedValid,out optimizedMaxErrorMm);
                        // A payload that EncodeMesh marks invalid is dropped, so the channel path
                        // below is used instead.
                        if(!optimizedValid)optimizedPayload=null;
                    }
                    if(optimizedPayload!=null)
                        sections.Add(CreateEncodedSection(0x51,optimizedPayload,true));
                    else
                    {
                        // The fallback splits the vertex data into 12 channel sections, matching
                        // the decoder's requirement of exactly 12 such sections alongside at least
                        // one triangle section.
                        byte[][] vertexPayloads=SplitVertexChannels(sv,12);
                        for(int part=0;part<12;part++)sections.Add(CreateEncodedSection(0x77,vertexPayloads[part],true));
                    }

                    // EncodeTriangles may return several payloads; each becomes its own section,
                    // and the decoder sums their declared triangle counts.
                    byte[][] indexPayloads=EncodeTriangles(st);
                    for(int part=0;part<indexPayloads.Length;part++)sections.Add(CreateEncodedSection(0x4A,indexPayloads[part],true));
                }
                else
                {
                    // The unoptimized layout is exactly one packed vertex section and one packed
                    // triangle section, the other layout the decoder accepts.
                    sections.Add(CreateEncodedSection(0x56,PackVector3s(sv),true));
                    sections.Add(CreateEncodedSection(0x49,EncodeTriangleIndices(st),true));
                }
            }

            // Null or empty colors add nothing; otherwise exactly one color section is added, and
            // the decoder rejects more than one.
            if(sc!=null&&sc.Length>0)
            {
                if(optimizeGeometry)
                {
                    sections.Add(CreateEncodedSection(0x44,EncodeColors(sc,sv.Length),true));
                }
                else
                {
                    sections.Add(CreateEncodedSection(0x43,PackColors(sc,sv.Length),true));
                }
            }
            // With preserveExtendedSlot, the normals, material id and group name go into the side
            // arrays instead of sections, so they do not count toward this submesh's section
            // total.
            if(preserveExtendedSlot)
            {
                if(sn!=null&&sn.Count>0)wireNormalIndicesByOsh[m]=SerializePointMap(sn);
                if(!string.IsNullOrEmpty(sm))wireMaterialIdsByOsh[m]=TextEncoding.GetBytes(sm);
                if(!string.IsNullOrEmpty(sg))wireTextureWeightsByOsh[m]=TextEncoding.GetBytes(sg);
            }
            else
            {
                if(sn!=null&&sn.Count>0)sections.Add(CreateEncodedSection(0x4C,SerializePointMap(sn),true));
                if(!string.IsNullOrEmpty(sm))sections.Add(CreateEncodedSection(0x54,TextEncoding.GetBytes(sm),false));
                if(!string.IsNullOrEmpty(sg))sections.Add(CreateEncodedSection(0x4E,TextEncoding.GetBytes(sg),false));
            }
            if(su!=null&&su.Length>0)
            {
                if(optimizeGeometry)
                {
                    // Optimized UVs always become eight sections; the decoder accepts either one
                    // packed UV section or exactly eight channel sections, never both.
                    byte[][] mapping=SplitUvChannels(su);
                    for(int part=0;part<8;part++)sections.Add(CreateEncodedSection(0x75,mapping[part],true));
                }
                else
                {
                    sections.Add(CreateEncodedSection(0x55,PackVector2s(su),true));
                }
            }
            if(sb!=null&&sb.Length>0)
            {
                sections.Add(CreateEncodedSection(0x58,sb,false));
            }
            emittedPerSubmesh[m]=sections.Count-emitted;
            // EncodeFile writes this count as a single byte, so more than 255 sections for one
            // submesh is rejected rather than wrapping.
            if(emittedPerSubmesh[m]>255)throw new InvalidDataException(EncodedStringTable.cw());
        }

        // Counts the tail sections that follow all per-submesh sections: 12 vertex planes plus one
        // per group when combined, plus one instance section. EncodeFile writes exactly this many
        // records after the submesh blocks.
        int reconstructionSpans=0;
        if(combineSubmeshes)
        {
            // The limit keeps the total within int range for the cast below, and it equals the
            // decoder's limit on summed vertex counts.
            if(totalInputVertices>178956970L)throw new InvalidDataException(EncodedStringTable.cX());
            byte[][] vertexPayloads=SplitVector3Planes(verticesBySubmesh,nbOsh,(int)totalInputVertices);
            if(optimizeGeometry)RestoreDeltaChannels(vertexPayloads,12);
            // Each plane payload reference is cleared once its section is created, so the array no
            // longer holds it.
            for(int part=0;part<12;part++){sections.Add(CreateEncodedSection(optimizeGeometry?(byte)0x77:(byte)0x76,vertexPayloads[part],true));vertexPayloads[part]=null;reconstructionSpans++;}
            for(int part=0;part<nbTotalGroups;part++)
            {
                // Group part covers submeshes from ClampCount(part) up to ClampCount(part+1); the
                // decoder uses the same boundaries to check each group's declared triangle count.
                int first=ClampCount(nbOsh,nbTotalGroups,part);
                int last=ClampCount(nbOsh,nbTotalGroups,part+1);
                if(optimizeGeometry)
                    sections.Add(CreateEncodedSection(0x6A,EncodeVertices(trianglesBySubmesh,first,last),true));
                else
                    sections.Add(CreateEncodedSection(0x69,EncodeTriangleRanges(trianglesBySubmesh,first,last),true));
                reconstructionSpans++;
            }
        }
        // The instance section is appended last, after any combined sections; the decoder accepts
        // one optional trailing section and requires it to have this kind.
        if(instance!=null)
        {
            sections.Add(CreateEncodedSection(0x50,SerializeInstances2(instance,nbOsh),true));
            reconstructionSpans++;
        }
        // EncodeFile reads each section's Checksum length right after this call to size the
        // output.
        if(encodeSections)
            EncodeSections(sections,compress);
        else
            CompressSections(sections,compress);
        // DecodeTables fields carry the writer's meanings: Offsets holds section counts per
        // submesh, Sizes the vertex counts, Counts the triangle counts, RowCount the group count
        // and ColumnCount the tail section count.
        DecodeTables writeModel=new DecodeTables();
        writeModel.Blocks=sections;
        writeModel.Offsets=emittedPerSubmesh;
        writeModel.Indexes16=encodedCleIndices;
        writeModel.Sizes=vertexCountBySubmesh;
        writeModel.Counts=triangleCountBySubmesh;
        writeModel.Flag=groupFlag;
        writeModel.RowCount=nbTotalGroups;
        writeModel.ColumnCount=reconstructionSpans;
        writeModel.Rows=wireTextureWeightsByOsh;
        writeModel.Columns=wireMaterialIdsByOsh;
        writeModel.Tables=wireNormalIndicesByOsh;
        return writeModel;
    }

    /// <summary>
    /// Sets every section's stored bytes. It runs serially in list order, or, when
    /// _v7SectionsParallel is set and there are at least two sections, in parallel over an index
    /// order sorted by the comparer, with the per-index work done by IndexedSegmentApplier.Apply.
    /// </summary>
    private static void CompressSections(List<Section> sections,bool compress)
    {
        IndexedSegmentComparer context=new IndexedSegmentComparer();
        context.Segments=sections;
        context.Descending=compress;
        int count=context.Segments.Count;
        if(_v7SectionsParallel&&count>1)
        {
            try
                {
                    IndexedSegmentApplier parallel=new IndexedSegmentApplier();
                    parallel.Comparer=context;
                    parallel.Order=new int[count];
                    for(int index=0;index<count;index++)parallel.Order[index]=index;
                    Array.Sort(parallel.Order,new Comparison<int>(parallel.Comparer.Compare));
                    Parallel.For(0,count,new Action<int>(parallel.Apply));
                }
            catch(AggregateException aggregate)
                {
                    // Parallel.For reports worker failures as an AggregateException; the first
                    // inner exception after flattening decides what is thrown.
                    Exception inner=aggregate.Flatten().InnerException;
                    // Out-of-memory is rethrown as is; any other failure, or none recorded,
                    // becomes an InvalidDataException naming the inner type.
                    if(inner is OutOfMemoryException)throw inner;
                    throw new InvalidDataException(EncodedStringTable.cx()+(inner==null?EncodedStringTable.cv():inner.GetType().Name)+EncodedStringTable.cW(),inner);
                }
        }
        else for(int index=0;index<count;index++)CompressSection(context.Segments[index],context.Descending);
    }
    /// <summary>
    /// Deflation is tried only for sections flagged 1, when compress is on and the payload is
    /// non-empty. Example: a 1000-byte payload that deflates to 1200 bytes is stored raw with Flags
    /// 0. Afterwards Checksum holds the bytes to write and Flags tells whether they are deflated.
    /// Payload is cleared, so a section passes through here only once.
    /// </summary>
    private static void CompressSection(Section section,bool compress)
    {
        if(compress&&section.Flags==1&&section.PayloadLength>0)
        {
            byte[] compressed=DeflateBytes(section.Payload);
            // Preserve the raw section when compression does not improve bytes.
            if(compressed.Length<section.PayloadLength)section.Checksum=compressed;
            else{section.Checksum=section.Payload;section.Flags=0;}
        }
        else{section.Checksum=section.Payload;section.Flags=0;}
        section.Payload=null;
    }


    private static byte[] EncodeFile(Vector3[][] vertices,int[][] triangles, Color[][] couleurs,Dictionary<string,Vector3>[] normalesSommets,Vector2[][] uvs1,byte[][] boneWeights,string headerExtra,string[] materialId,string itemGroup,bool compress,cle_enum[] clePaire,string[] group,osh_instance[] instance){
        // At least one submesh is required, because keys[0] feeds the header and block 0 decides
        // readability on decode.
        int nbOsh=vertices.Length;if(nbOsh<1)throw new ArgumentException(EncodedStringTable.cY());
        bool optimizeGeometry=_writeOsh7Optimized;
        cle_enum[] keys=new cle_enum[nbOsh];
        for(int block=0;block<nbOsh;block++)
        {
            cle_enum groupKey=clePaire!=null&&block<clePaire.Length?clePaire[block]:cle_enum.Libre;
            // Missing or default keys are replaced by cle_enum.Libre, so every submesh gets a
            // concrete key code.
            keys[block]=groupKey==default(cle_enum)?cle_enum.Libre:groupKey;
        }
        string firstMaterialId=materialId!=null&&materialId.Length>=1?materialId[0]:null;
        DateTime createdUtc=DateTime.Now.ToUniversalTime();
        string headerText=EncodedStringTable.Ck()+7.ToString()+EncodedStringTable.CL()+_appName+EncodedStringTable.Cl()+firstMaterialId+EncodedStringTable.CM()+itemGroup+EncodedStringTable.Cm()+createdUtc.ToString(EncodedStringTable.bZ())+EncodedStringTable.CN()+keys[0].ToString()+EncodedStringTable.bL();
        if(headerExtra!=null&&headerExtra.Length>0)headerText+=headerExtra;
        byte[] headerBytes=TextEncoding.GetBytes(headerText);
        // 13 bytes precede the header text (two uint fields, the header length and a one-byte
        // bool) and 4 follow it (the int -7), so headerLength is the offset where the OSH7 magic
        // starts.
        int headerLength=13+headerBytes.Length+4;
        DecodeTables tables=BuildSections(vertices,triangles,couleurs,normalesSommets,uvs1,boneWeights,materialId,keys,group,instance,
            compress,optimizeGeometry,true,false,false,false,GeometryPrecisionTarget.Lossless);
        List<Section> blockSections=tables.Blocks;
        // The body has 12 fixed bytes (magic, four single-byte fields, submesh count) plus 11 per
        // submesh (key code, vertex count, triangle count, section count), and each section record
        // adds 14 header bytes plus its stored bytes. Example: 2 submeshes and 5 sections of 100
        // stored bytes give 12+22+5*114 = 604.
        long bodyLength=12L+11L*nbOsh;
        for(int index=0;index<blockSections.Count;index++)bodyLength+=14+blockSections[index].Checksum.Length;
        long totalLength=headerLength+bodyLength;
        // The size is checked in long arithmetic before allocation, because a byte array is
        // indexed by int.
        if(totalLength>2147483647L)throw new InvalidDataException(EncodedStringTable.cy());
        byte[] output=new byte[totalLength];
        int cursor=0;

        // Written as 0 first and overwritten after encryption with the final buffer length.
        Array.Copy(BitConverter.GetBytes((uint)0),0,output,cursor,4);cursor+=4;
        // A single-submesh file stores 0 here instead of 1.
        Array.Copy(BitConverter.GetBytes((uint)(nbOsh==1?0:nbOsh)),0,output,cursor,4);cursor+=4;
        Array.Copy(BitConverter.GetBytes(headerBytes.Length),0,output,cursor,4);cursor+=4;
        Array.Copy(BitConverter.GetBytes(true),0,output,cursor,1);cursor+=1;
        Array.Copy(headerBytes,0,output,cursor,headerBytes.Length);cursor+=headerBytes.Length;
        Array.Copy(BitConverter.GetBytes(-7),0,output,cursor,4);cursor+=4;
        output[cursor++]=(byte)'O';
        output[cursor++]=(byte)'S';
        output[cursor++]=(byte)'H';
        output[cursor++]=(byte)'7';
        // The body version byte is 2 for optimized geometry and 0 otherwise. The decoder rejects
        // versions above 2 and requires mode 0 with version 0, which the mode byte written below
        // satisfies.
        output[cursor++]=optimizeGeometry?(byte)2:(byte)0;
        output[cursor++]=tables.Flag;
        // RowCount is at most 8, so the byte cast does not truncate.
        output[cursor++]=(byte)tables.RowCount;
        output[cursor++]=optimizeGeometry?(byte)12:(byte)0;
        Array.Copy(BitConverter.GetBytes(nbOsh),0,output,cursor,4);cursor+=4;

        int sectionIndex=0;
        for(int block=0;block<nbOsh;block++)
        {
            // The submesh record fields are written in the order DecodeFileCore reads them,
            // followed by this submesh's section records.
            Array.Copy(BitConverter.GetBytes(tables.Indexes16[block]),0,output,cursor,2);cursor+=2;
            Array.Copy(BitConverter.GetBytes(tables.Sizes[block]),0,output,cursor,4);cursor+=4;
            Array.Copy(BitConverter.GetBytes(tables.Counts[block]),0,output,cursor,4);cursor+=4;
            output[cursor++]=(byte)tables.Offsets[block];
            for(int index=0;index<tables.Offsets[block];index++)
            {
                cursor=WriteSectionRecord(output,cursor,blockSections[sectionIndex]);
                sectionIndex++;
            }
        }
        // Tail records are the sections after all per-submesh ones, in BuildSections order, so
        // sectionIndex ends at the list length.
        for(int span=0;span<tables.ColumnCount;span++)
        {
            cursor=WriteSectionRecord(output,cursor,blockSections[sectionIndex]);
            sectionIndex++;
        }
        byte[] encrypted=Encryption_GTR.Encrypt(output,true,headerLength,-1);
        // The first 4 bytes of the returned buffer carry its total length.
        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(encrypted.Length)),0,encrypted,0,4);
        return encrypted;
    }

    /// <summary>
    /// Writes one record, 14 header bytes then the stored bytes, and returns the cursor just past
    /// it; EncodeFile's precomputed size depends on this exact layout. PayloadLength is the value
    /// CompressSection compared against the deflated size, while Checksum.Length is the stored
    /// size.
    /// </summary>
    private static int WriteSectionRecord(byte[] target,int cursor,Section section)
    {
        target[cursor++]=section.Kind;
        target[cursor++]=section.Flags;
        Array.Copy(BitConverter.GetBytes(section.PayloadLength),0,target,cursor,4);cursor+=4;
        Array.Copy(BitConverter.GetBytes(section.Checksum.Length),0,target,cursor,4);cursor+=4;
        Array.Copy(BitConverter.GetBytes(section.Crc),0,target,cursor,4);cursor+=4;
        Array.Copy(section.Checksum,0,target,cursor,section.Checksum.Length);cursor+=section.Checksum.Length;
        return cursor;
    }

    /// <summary>
    /// InvalidDataException and OutOfMemoryException pass through unchanged; any other exception
    /// from the core reader is wrapped in an InvalidDataException that names its type.
    /// </summary>
    private static cle_enum DecodeFileSafely(ref byte[] bArray, int index, int cleDataCheck, short code, bool preserveCharacter, bool strict, out Vector3[][] vertices,out int[][] triangles, out Color[][] couleurs,out Dictionary<string,Vector3>[] normalesSommets, out Vector2[][] uvs1, out byte[][] boneWeights, out int[] verticesparsubmesh, out int[] trianglesparsubmesh, out string[] materialId, out string group, out osh_instance[] instance, out bool deFusionner)
    {
        try{return DecodeFileCore(ref bArray,index,cleDataCheck,code,preserveCharacter,strict,out vertices,out triangles,out couleurs,out normalesSommets,out uvs1,out boneWeights,out verticesparsubmesh,out trianglesparsubmesh,out materialId,out group,out instance,out deFusionner);}
        catch(InvalidDataException){throw;}
        catch(OutOfMemoryException){throw;}
        catch(Exception exception){throw new InvalidDataException(EncodedStringTable.cZ()+exception.GetType().Name+EncodedStringTable.cW(),exception);}
    }
    /// <summary>
    /// This wrapper decodes the whole container but returns only element 0 of each array,
    /// discarding the instances and the readability flag.
    /// </summary>
    private static cle_enum DecodeFirstFile(ref byte[] bArray,int index,int cleDataCheck,short code,bool preserveCharacter,bool strict,out Vector3[] vertices,out int[] triangles,out Color[] couleurs,out Dictionary<string,Vector3> normalesSommets,out Vector2[] uvs1,out byte[] boneWeights,out int verticesparsubmesh,out int trianglesparsubmesh,out string materialId,out string group){
        Vector3[][] v;int[][] t;Color[][] c;Dictionary<string,Vector3>[] n;Vector2[][] u;byte[][] b;int[] vc,tc;string[] m;osh_instance[] instanceArray;bool divise;
        cle_enum resultKey=DecodeFileSafely(ref bArray,index,cleDataCheck,code,preserveCharacter,strict,out v,out t,out c,out n,out u,out b,out vc,out tc,out m,out group,out instanceArray,out divise);
        vertices=v[0];triangles=t[0];couleurs=c[0];normalesSommets=n[0];uvs1=u[0];boneWeights=b[0];verticesparsubmesh=vc[0];trianglesparsubmesh=tc[0];materialId=m[0];return resultKey;
    }

    /// <summary>
    /// Decrypts through the ref parameter, then validates the fixed header and every submesh and
    /// section record before decoding any payload, and finally builds the outputs through
    /// DecodeSections. index must point at the OSH7 magic, which in EncodeFile's layout is
    /// headerLength; cleDataCheck is the submesh count the caller expects.
    /// </summary>
    private static cle_enum DecodeFileCore(ref byte[] bArray,int index,int cleDataCheck,short code,bool preserveCharacter,bool strict,out Vector3[][] vertices,out int[][] triangles,out Color[][] couleurs,out Dictionary<string,Vector3>[] normalesSommets,out Vector2[][] uvs1,out byte[][] boneWeights,out int[] verticesparsubmesh,out int[] trianglesparsubmesh,out string[] materialId,out string group,out osh_instance[] instance,out bool deFusionner)
    {
        DecodeState state=new DecodeState();
        instance=null;
        group=EncodedStringTable.a();
        // The decrypted array replaces the caller's buffer, so later offsets refer to plain bytes;
        // preserveCharacter selects DecryptSafe.
        bArray=preserveCharacter?Encryption_GTR.DecryptSafe(bArray,true,index,-1):Encryption_GTR.Decrypt(bArray,true,index,-1);
        state.Bytes=bArray;
        int cursor=index;
        // 12 bytes are needed for the magic, the four single-byte fields and the submesh count.
        if(state.Bytes.Length<cursor+12)throw new InvalidDataException(EncodedStringTable.cz());
        if(state.Bytes[cursor]!=(byte)'O'||state.Bytes[cursor+1]!=(byte)'S'||state.Bytes[cursor+2]!=(byte)'H'||state.Bytes[cursor+3]!=(byte)'7')
            throw new InvalidDataException(EncodedStringTable.DA());
        cursor+=4;
        byte version=state.Bytes[cursor];cursor++;
        if(version>2)throw new InvalidDataException(EncodedStringTable.Da()+version.ToString()+EncodedStringTable.cW());
        byte groupFlag=state.Bytes[cursor];cursor++;
        int groupCount=state.Bytes[cursor];cursor++;
        state.Mode=state.Bytes[cursor];cursor++;
        // && binds tighter than ||, so the mode is rejected when above 15, or when nonzero under
        // version 0.
        if(state.Mode>15||version==0&&state.Mode!=0)throw new InvalidDataException(EncodedStringTable.DB());
        int nbOsh=ByteArrayToInt32_fast(state.Bytes,cursor);cursor+=4;
        // The count must match the caller's expected value, not merely be positive.
        if(nbOsh<1||nbOsh!=cleDataCheck)throw new InvalidDataException(EncodedStringTable.Db());
        if(groupFlag!=0&&groupFlag!=1)throw new InvalidDataException(EncodedStringTable.DC());
        bool combined=groupFlag==1;
        if(combined&&groupCount<1)throw new InvalidDataException(EncodedStringTable.Dc());
        if(!combined&&groupCount!=0)throw new InvalidDataException(EncodedStringTable.DD());
        // Each submesh record needs at least 11 bytes, so an oversized count is rejected before
        // any arrays are allocated. Example: with 100 bytes left, nbOsh 10 needs 110 and fails.
        if(nbOsh*11L>(long)state.Bytes.Length-(long)cursor)throw new InvalidDataException(EncodedStringTable.Dd());
        vertices=new Vector3[nbOsh][];
        triangles=new int[nbOsh][];
        couleurs=new Color[nbOsh][];
        normalesSommets=new Dictionary<string,Vector3>[nbOsh];
        uvs1=new Vector2[nbOsh][];
        boneWeights=new byte[nbOsh][];
        verticesparsubmesh=new int[nbOsh];
        trianglesparsubmesh=new int[nbOsh];
        materialId=new string[nbOsh];
        short[] cleCodes=new short[nbOsh];
        bool[] readable=new bool[nbOsh];
        int[] vertexCounts=new int[nbOsh];
        int[] triangleCounts=new int[nbOsh];
        List<ChunkEntry> entries=new List<ChunkEntry>(nbOsh*4+12+groupCount+1);
        int[] firstEntry=new int[nbOsh];
        int[] entryCount=new int[nbOsh];
        short defaultCode=GetDefaultKeyCode();
        long totalVertices=0;
        for(int block=0;block<nbOsh;block++)
        {
            if(cursor+11>state.Bytes.Length)throw new InvalidDataException(EncodedStringTable.DE());
            cleCodes[block]=ByteArrayToInt16_fast(state.Bytes,cursor);cursor+=2;
            vertexCounts[block]=ByteArrayToInt32_fast(state.Bytes,cursor);cursor+=4;
            triangleCounts[block]=ByteArrayToInt32_fast(state.Bytes,cursor);cursor+=4;
            if(vertexCounts[block]<0||triangleCounts[block]<0)throw new InvalidDataException(EncodedStringTable.De());
            // Rejects vertex counts far beyond what the buffer could hold, allowing 16 bytes per
            // vertex up to 1032 times the buffer length. Example: a 1000-byte buffer allows up to
            // 64500 vertices per block.
            if(vertexCounts[block]*16L>1032L*state.Bytes.Length)throw new InvalidDataException(EncodedStringTable.DF());
            totalVertices+=vertexCounts[block];
            int sectionCount=state.Bytes[cursor];cursor++;
            // A block is readable when the caller's code equals the block's key code, or when the
            // caller passes the default code, which makes every block readable. Sections of
            // unreadable blocks are not decoded.
            readable[block]=code==cleCodes[block]||code==defaultCode;
            firstEntry[block]=entries.Count;
            entryCount[block]=sectionCount;
            int packedVertexSections=0,packedTriangleSections=0,vertexChannelSections=0,triangleSections=0;
            int packedColorSections=0,colorSections=0,packedUvSections=0,uvChannelSections=0,uvChannelCount=-1,boneSections=0;
            long declaredTriangles=0;
            for(int section=0;section<sectionCount;section++)
            {
                // Entries are read with their block index; tail entries read with -1 fall back to
                // block 0's readability in the Present loop below.
                ChunkEntry entry=ReadChunkEntry(state.Bytes,ref cursor,block);
                if(entry.Kind==0x55)packedUvSections++;
                if(entry.Kind==0x58)boneSections++;
                if(entry.Kind==0x75)
                {
                    if(version<2)throw new InvalidDataException(EncodedStringTable.Df());
                    // UV channel entries get their ordinal in LastIndex, and all of them must
                    // declare the same FirstIndex, at most 268435455.
                    entry.LastIndex=uvChannelSections++;
                    if(uvChannelCount<0)uvChannelCount=entry.FirstIndex;
                    if(entry.FirstIndex!=uvChannelCount||entry.FirstIndex>268435455)throw new InvalidDataException(EncodedStringTable.DG());
                }
                if(entry.Kind==0x56)packedVertexSections++;
                if(entry.Kind==0x49)packedTriangleSections++;
                if(entry.Kind==0x43)packedColorSections++;
                if(entry.Kind==0x44)colorSections++;
                // Vertex channel entries are numbered the same way; triangle channel entries add
                // their FirstIndex to the declared triangle total checked after the loop.
                if(entry.Kind==0x77){entry.LastIndex=vertexChannelSections;vertexChannelSections++;}
                if(entry.Kind==0x4A){triangleSections++;declaredTriangles+=entry.FirstIndex;}
                bool geometry=entry.Kind==0x56||entry.Kind==0x49||entry.Kind==0x77||entry.Kind==0x4A;
                // Combined files keep geometry only in the shared tail, so per-submesh geometry
                // sections are invalid.
                if(combined&&geometry)throw new InvalidDataException(EncodedStringTable.Dg());
                // A packed vertex FirstIndex must be exactly 12 bytes per vertex, a vertex
                // channel's must equal the vertex count, a packed triangle's must be at least the
                // triangle count, and a triangle channel's at least 8. Example: 10 vertices
                // require a packed FirstIndex of 120.
                if(entry.Kind==0x56&&vertexCounts[block]*12L!=entry.FirstIndex)throw new InvalidDataException(EncodedStringTable.DH());
                if(entry.Kind==0x49&&(long)triangleCounts[block]>(long)entry.FirstIndex)throw new InvalidDataException(EncodedStringTable.Dh());
                if(entry.Kind==0x77&&entry.FirstIndex!=vertexCounts[block])throw new InvalidDataException(EncodedStringTable.DI());
                if(entry.Kind==0x4A&&entry.FirstIndex<8)throw new InvalidDataException(EncodedStringTable.Di());
                entries.Add(entry);
            }
            if(!combined)
            {
                // Separate geometry must use exactly one writer layout: one packed vertex and one
                // packed triangle section, or 12 vertex channels with one or more triangle
                // sections whose declared totals cover the triangle count.
                bool packedLayout=packedVertexSections==1&&packedTriangleSections==1&&vertexChannelSections==0&&triangleSections==0;
                bool channelLayout=packedVertexSections==0&&packedTriangleSections==0&&vertexChannelSections==12&&triangleSections>=1;
                if(!packedLayout&&!channelLayout)throw new InvalidDataException(EncodedStringTable.DJ());
                if(channelLayout&&triangleCounts[block]>declaredTriangles)throw new InvalidDataException(EncodedStringTable.Dj());
            }
            if(packedColorSections+colorSections>1)throw new InvalidDataException(EncodedStringTable.DK());
            // UVs may be absent, one packed section, or exactly eight channel sections; mixing the
            // two kinds is rejected.
            if(packedUvSections>1||uvChannelSections!=0&&(uvChannelSections!=8||packedUvSections!=0))throw new InvalidDataException(EncodedStringTable.Dk());
            if(boneSections>1)throw new InvalidDataException(EncodedStringTable.DL());
        }
        // This is the same total limit the writer applies before combining, and it keeps the (int)
        // cast in the tail checks in range.
        if(totalVertices>178956970L)throw new InvalidDataException(EncodedStringTable.Dl());
        int[] vertexEntries=null;
        int[] groupEntries=null;
        byte vertexKind=0;
        bool optimizedGroups=false;
        if(combined)
        {
            vertexEntries=new int[12];
            for(int part=0;part<12;part++)
            {
                ChunkEntry entry=ReadChunkEntry(state.Bytes,ref cursor,-1);
                if(part==0)vertexKind=entry.Kind;
                // && binds tighter than ||, so the kind must be one of the two vertex plane kinds
                // and all 12 must share the first entry's kind. Each must declare the total vertex
                // count.
                if(entry.Kind!=0x76&&entry.Kind!=0x77||entry.Kind!=vertexKind)throw new InvalidDataException(EncodedStringTable.DM());
                if(entry.Kind==0x77)entry.LastIndex=part;
                if(entry.FirstIndex!=(int)totalVertices)throw new InvalidDataException(EncodedStringTable.cT());
                vertexEntries[part]=entries.Count;
                entries.Add(entry);
            }
            groupEntries=new int[groupCount];
            for(int part=0;part<groupCount;part++)
            {
                ChunkEntry entry=ReadChunkEntry(state.Bytes,ref cursor,-1);
                // The first group entry decides whether groups are optimized, and all later groups
                // must agree.
                if(part==0)optimizedGroups=entry.Kind==0x6A;
                if(entry.Kind!=0x69&&entry.Kind!=0x6A||(entry.Kind==0x6A)!=optimizedGroups)throw new InvalidDataException(EncodedStringTable.Dm());
                long groupTriangles=0;
                // The group's declared FirstIndex must cover the summed triangle counts of the
                // submeshes in its ClampCount range, the same ranges the writer used.
                for(int block=ClampCount(nbOsh,groupCount,part);block<ClampCount(nbOsh,groupCount,part+1);block++)groupTriangles+=triangleCounts[block];
                if(groupTriangles>entry.FirstIndex)throw new InvalidDataException(EncodedStringTable.DN());
                groupEntries[part]=entries.Count;
                entries.Add(entry);
            }
        }
        int instanceEntry=-1;
        // Any bytes left after the known sections must form exactly one instance section, and
        // nothing may follow it.
        if(cursor<state.Bytes.Length)
        {
            ChunkEntry entry=ReadChunkEntry(state.Bytes,ref cursor,-1);
            if(entry.Kind!=0x50)throw new InvalidDataException(EncodedStringTable.Dn());
            instanceEntry=entries.Count;
            entries.Add(entry);
        }
        if(cursor!=state.Bytes.Length)throw new InvalidDataException(EncodedStringTable.DO());
        // The returned key and the deFusionner flag both come from block 0.
        cle_enum resultKey=GetKeyFromCode(cleCodes[0]);
        deFusionner=readable[0];
        state.States=entries.ToArray();
        state.Present=new bool[state.States.Length];
        for(int entry=0;entry<state.States.Length;entry++)
            state.Present[entry]=state.States[entry].Position2>=0?readable[state.States[entry].Position2]:readable[0];
        state.Results=new string[state.States.Length];
        // In the parallel branch, state.Decode handles each entry; serially, only Present entries
        // are decoded, and a non-null result is an error message.
        if(_v7SectionsParallel&&state.States.Length>1)
        {
            Parallel.For(0,state.States.Length,new Action<int>(state.Decode));
        }
        else
        {
            for(int entry=0;entry<state.States.Length;entry++)
            {
                if(state.Present[entry])state.Results[entry]=DecodeChunk(state.Bytes,ref state.States[entry],state.Mode);
            }
        }
        // Errors are collected first and thrown afterwards, so the first failing entry in file
        // order is reported even when decoding ran in parallel.
        for(int entry=0;entry<state.Results.Length;entry++)
        {
            if(state.Results[entry]!=null)throw new InvalidDataException(state.Results[entry]);
        }
        // DecodeSections fills the preallocated output arrays from the decoded entries, using the
        // index maps built above to find each submesh's, vertex plane's and group's entries.
        DecodeSections(state.States,nbOsh,combined,readable,vertexCounts,triangleCounts,firstEntry,entryCount,vertexEntries,groupEntries,
            groupCount,optimizedGroups,instanceEntry,totalVertices,strict,vertices,triangles,couleurs,normalesSommets,uvs1,boneWeights,
            verticesparsubmesh,trianglesparsubmesh,materialId,ref group,ref instance);
        return resultKey;
    }
}
