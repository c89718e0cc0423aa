/*
 * Checks raw media bytes by structure alone. Sniff picks a content type from the leading bytes.
 * Png walks chunks and Jpeg walks marker segments, and each returns a MediaByteInspection whose
 * state is valid, invalid or unsupported, with a reason code and any dimensions read so far.
 * Neither walker decompresses pixel data, and a valid result says so in its reason. Shared limits
 * cap segment counts and image size, and Crc uses a table built once when the type loads.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaldeLio;

internal static class MediaByteInspector
    {
    internal const int MaxBytes=1_048_576;
    internal const int MaxTextBytes=32768;
    internal const int MaxDimension=16_384;
    /// <summary>
    /// Equals 16384 times 4096, so a 16384 by 4096 image passes while 16384 by 16384 fails.
    /// </summary>
    internal const long MaxPixels=67_108_864;
    /// <summary>
    /// Counts every PNG chunk, every JPEG marker segment and every JPEG restart marker inside scan
    /// data.
    /// </summary>
    internal const int MaxSegments=4096;
    private static MediaByteInspection Result(string hash,string mime,int length,string state,string reason,int?width=null,int?height=null,string? text=null)=>new(hash,mime,length,state,reason,width,height,text);
    /// <summary>
    /// Binary signatures are tested before the text check, and anything unmatched falls back to
    /// application/octet-stream.
    /// </summary>
    private static string Sniff(ReadOnlySpan<byte>bytes)
        {
        if(bytes.StartsWith(new byte[]{137,80,78,71,13,10,26,10}))return "image/png";
        if(bytes.Length>=3&&bytes[0]==0xFF&&bytes[1]==0xD8&&bytes[2]==0xFF)return "image/jpeg";
        if(bytes.StartsWith("%PDF-"u8))return "application/pdf";
        if(bytes.StartsWith(new byte[]{80,75,3,4})||bytes.StartsWith(new byte[]{80,75,5,6})||bytes.StartsWith(new byte[]{80,75,7,8}))return "application/zip";
        // Skips an optional UTF-8 byte order mark, decodes at most 256 bytes as ASCII and trims
        // leading whitespace. Empty input yields empty text and ends as octet-stream.
        int offset=bytes.StartsWith(new byte[]{0xEF,0xBB,0xBF})?3:0;int segment=Math.Min(bytes.Length-offset,256);string text=Encoding.ASCII.GetString(bytes.Slice(offset,segment)).TrimStart(' ','\t','\r','\n');
        // An XML prolog counts as SVG only if "<svg" appears within the same 256-byte window.
        if(text.StartsWith("<svg",StringComparison.OrdinalIgnoreCase)||(text.StartsWith("<?xml",StringComparison.OrdinalIgnoreCase)&&text.Contains("<svg",StringComparison.OrdinalIgnoreCase)))return "image/svg+xml";
        return "application/octet-stream";
        }
    /// <summary>
    /// Recurses through objects and arrays and throws JsonException at the first repeated property
    /// name at any depth. Names are compared ordinally, so names differing only in case are
    /// distinct. Scalars pass unchecked.
    /// </summary>
    private static void CheckJson(JsonElement value)
        {
        if(value.ValueKind==JsonValueKind.Object)
            {
            HashSet<string>names=new(StringComparer.Ordinal);
            foreach(JsonProperty property in value.EnumerateObject()){if(!names.Add(property.Name))throw new JsonException();CheckJson(property.Value);}
            }
        else if(value.ValueKind==JsonValueKind.Array)foreach(JsonElement item in value.EnumerateArray())CheckJson(item);
        }
    /// <summary>
    /// The product is taken as long to avoid int overflow. For example, 10000 by 7000 is 70,000,000
    /// pixels, which fails even though each side is under 16384.
    /// </summary>
    private static bool Dimensions(int width,int height)=>width>0&&height>0&&width<=MaxDimension&&height<=MaxDimension&&(long)width*height<=MaxPixels;
    private static uint[] CreateCrcTable()
        {
        uint[]table=new uint[256];
        // Builds the reflected CRC-32 table, shifting each index eight times and xoring the
        // polynomial when the low bit is set.
        for(uint n=0;n<table.Length;n++){uint c=n;for(int k=0;k<8;k++)c=(c&1)!=0?0xEDB88320U^(c>>1):c>>1;table[n]=c;}
        return table;
        }
    private static readonly uint[]CrcTable=CreateCrcTable();
    /// <summary>
    /// Uses the usual all-ones start and final inversion, indexing the table by the low byte of the
    /// running value xored with the input byte.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte>bytes){uint c=0xFFFFFFFFU;foreach(byte b in bytes)c=CrcTable[(c^b)&0xFF]^(c>>8);return~c;}
    private static MediaByteInspection Png(byte[]bytes,string hash)
        {
        // idat is 0 before any IDAT, 1 during a run of IDAT chunks, and 2 once an ancillary chunk
        // ends that run. compressed sums the IDAT data lengths.
        int?width=null,height=null;int offset=8,segments=0;bool header=false,palette=false;int idat=0;long compressed=0;byte bitDepth=0,colorType=0;
        // Invalid results carry whatever width and height the IHDR chunk supplied before the
        // failure.
        MediaByteInspection Invalid(string reason){return Result(hash,"image/png",bytes.Length,"invalid",reason,width,height);}
        while(offset<bytes.Length)
            {
            if(++segments>MaxSegments)return Invalid("media_structure_limit");
            // Every chunk needs at least 12 bytes: a length, a type and a CRC.
            if(bytes.Length-offset<12)return Invalid("media_png_truncated");
            uint storedLength=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset,4));
            // The length is compared as uint before the cast, so a huge stored value cannot wrap
            // negative. With 100 bytes left, at most 88 bytes of data fit.
            if(storedLength>bytes.Length-offset-12)return Invalid("media_png_chunk_length_invalid");
            int length=(int)storedLength;
            ReadOnlySpan<byte>type=bytes.AsSpan(offset+4,4),data=bytes.AsSpan(offset+8,length);
            // Each type byte must be an ASCII letter.
            for(int n=0;n<4;n++)if(type[n]is<65 or>90 and<97 or>122)return Invalid("media_png_chunk_type_invalid");
            // The third letter must be uppercase.
            if((type[2]&0x20)!=0)return Invalid("media_png_chunk_type_invalid");
            uint stored=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset+8+length,4));
            // The CRC covers the type and data bytes, not the length field.
            if(Crc(bytes.AsSpan(offset+4,length+4))!=stored)return Invalid("media_png_crc_invalid");
            bool isHeader=type.SequenceEqual("IHDR"u8),isPalette=type.SequenceEqual("PLTE"u8),isData=type.SequenceEqual("IDAT"u8),isEnd=type.SequenceEqual("IEND"u8);
            // The first chunk must be IHDR.
            if(!header&&!isHeader)return Invalid("media_png_header_required");
            if(isHeader)
                {
                if(header||length!=13)return Invalid("media_png_header_invalid");header=true;
                uint rawWidth=BinaryPrimitives.ReadUInt32BigEndian(data[..4]),rawHeight=BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4,4));
                // Values above int.MaxValue are rejected before the cast to int.
                if(rawWidth>int.MaxValue||rawHeight>int.MaxValue)return Invalid("media_dimension_limit");
                width=(int)rawWidth;height=(int)rawHeight;if(!Dimensions(width.Value,height.Value))return Invalid("media_dimension_limit");
                bitDepth=data[8];colorType=data[9];
                // Allowed bit depths depend on color type. For example, type 3 accepts 1 to 8, and
                // types 2, 4 and 6 accept only 8 or 16.
                bool depthOk=colorType switch{0=>bitDepth is 1 or 2 or 4 or 8 or 16,2 or 4 or 6=>bitDepth is 8 or 16,3=>bitDepth is 1 or 2 or 4 or 8,_=>false};
                // Bytes 10 and 11 must be zero, and byte 12 may be 0 or 1.
                if(!depthOk||data[10]!=0||data[11]!=0||data[12]>1)return Invalid("media_png_header_invalid");
                }
            else if(isPalette)
                {
                // Only one palette is allowed, before any IDAT and never for color types 0 or 4,
                // holding 1 to 256 three-byte entries. For indexed color it may hold at most
                // 2^bitDepth entries, so depth 2 allows 12 bytes.
                if(palette||idat!=0||colorType==0||colorType==4||length==0||length>768||length%3!=0||(colorType==3&&length/3>1<<bitDepth))return Invalid("media_png_palette_invalid");palette=true;
                }
            else if(isData)
                {
                // IDAT chunks must be contiguous, so a second run after an ancillary chunk fails.
                // Indexed color needs its palette before the data.
                if(idat==2||(colorType==3&&!palette))return Invalid("media_png_data_order_invalid");idat=1;compressed+=length;
                }
            else if(isEnd)
                {
                // IEND must be empty, follow nonzero IDAT data and end the input exactly, so
                // trailing bytes make the file invalid.
                if(length!=0||idat==0||compressed==0||offset+12!=bytes.Length)return Invalid("media_png_end_invalid");return Result(hash,"image/png",bytes.Length,"valid","media_structure_only_pixels_not_decoded",width,height);
                }
            else if((type[0]&0x20)==0)return Result(hash,"image/png",bytes.Length,"unsupported","media_png_critical_chunk_unsupported",width,height);
            else if(idat==1)idat=2;offset+=12+length;
            }
        // Reached when the input runs out without IEND, for example an input of only eight bytes.
        return Invalid("media_png_end_required");
        }
    /// <summary>
    /// A segment may hold several tables. Each has a header byte, then 64 entries of one byte
    /// (precision 0) or two bytes (precision 1), and any zero entry fails. For example, 130 bytes
    /// hold two 8-bit tables. Each table marks its destination 0 to 3 as defined.
    /// </summary>
    private static bool Quantization(ReadOnlySpan<byte>data,bool[]tables)
        {
        int offset=0;
        if(data.Length==0)return false;
        while(offset<data.Length)
            {
            byte header=data[offset++];int precision=header>>4;int destination=header&0x0F;if(precision>1||destination>3)return false;
            int needed=64*(precision+1);
            if(data.Length-offset<needed)return false;
            for(int n=0;n<64;n++)if(precision==0?data[offset+n]==0:BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset+n*2,2))==0)return false;
            tables[destination]=true;offset+=needed;
            }
        return true;
        }
    /// <summary>
    /// Each table needs a class and id byte plus 16 length counts. slots tracks the free codes: it
    /// doubles at each length and drops by the codes used, and a negative value means the counts
    /// are over-subscribed. For example, 3 codes of length 1 give 2 − 3 = −1.
    /// </summary>
    private static bool Huffman(ReadOnlySpan<byte>data,bool[]dc,bool[]ac)
        {
        int offset=0;
        if(data.Length==0)return false;
        while(offset<data.Length)
            {
            if(data.Length-offset<17)return false;
            byte header=data[offset++];int table=header>>4,id=header&0x0F;if(table>1||id>3)return false;
            int symbols=0,slots=1;
            for(int n=0;n<16;n++){byte count=data[offset+n];symbols+=count;slots=slots*2-count;if(slots<0)return false;}
            offset+=16;if(symbols<1||symbols>256||data.Length-offset<symbols)return false;offset+=symbols;if(table==0)dc[id]=true;else ac[id]=true;
            }
        return true;
        }
    private static MediaByteInspection Jpeg(byte[]bytes,string hash)
        {
        int?width=null,height=null;int offset=2,segments=0;bool frame=false,progressive=false,end=false;
        // components maps each frame component id to its quantization table id. The three flag
        // arrays record which table ids appeared so far, so scans must follow their tables.
        Dictionary<byte,byte>components=new();bool[]quantization=new bool[4],dc=new bool[4],ac=new bool[4];int restartInterval=0;
        MediaByteInspection Invalid(string reason){return Result(hash,"image/jpeg",bytes.Length,"invalid",reason,width,height);}
        while(offset<bytes.Length)
            {
            if(++segments>MaxSegments)return Invalid("media_structure_limit");
            // Each segment starts with 0xFF, and any extra 0xFF fill bytes are skipped.
            if(bytes[offset++]!=0xFF)return Invalid("media_jpeg_marker_invalid");
            while(offset<bytes.Length&&bytes[offset]==0xFF)offset++;
            if(offset>=bytes.Length)return Invalid("media_jpeg_truncated");
            byte marker=bytes[offset++];
            // The end marker is valid only after a frame and a scan, and only as the last bytes of
            // the input.
            if(marker==0xD9){return !end||!frame||offset!=bytes.Length?Invalid("media_jpeg_end_invalid"):Result(hash,"image/jpeg",bytes.Length,"valid","media_structure_only_pixels_not_decoded",width,height);}
            // Restart, start-of-image and zero markers cannot stand alone between segments.
            if(marker is>= 0xD0 and<=0xD7 or 0xD8 or 0x00)return Invalid("media_jpeg_marker_invalid");
            if(bytes.Length-offset<2)return Invalid("media_jpeg_truncated");
            ushort length=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset,2));
            // The stored length counts its own two bytes.
            if(length<2||length>bytes.Length-offset)return Invalid("media_jpeg_segment_length_invalid");
            ReadOnlySpan<byte>data=bytes.AsSpan(offset+2,length-2);offset+=length;
            // Only these two frame markers are accepted. Other markers outside the application and
            // comment range lead to the unsupported result.
            if(marker==0xC0||marker==0xC2)
                {
                if(frame||data.Length<6)return Invalid("media_jpeg_frame_invalid");
                // A precision other than 8 returns unsupported without dimensions.
                frame=true;progressive=marker==0xC2;if(data[0]!=8)return Result(hash,"image/jpeg",bytes.Length,"unsupported","media_jpeg_precision_unsupported");
                // The frame header stores height before width, and Dimensions rejects a zero
                // height.
                height=BinaryPrimitives.ReadUInt16BigEndian(data.Slice(1,2));width=BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3,2));if(!Dimensions(width.Value,height.Value))return Invalid("media_dimension_limit");
                int components2=data[5];if(components2<1||components2>4||data.Length!=6+components2*3)return Invalid("media_jpeg_frame_invalid");
                int sampling=0;
                for(int n=0;n<components2;n++)
                    {
                    // Sampling factors must be 1 to 4, the table id at most 3, and TryAdd rejects
                    // duplicate component ids.
                    int item=6+n*3;int horizontal=data[item+1]>>4,vertical=data[item+1]&0x0F;if(horizontal<1||horizontal>4||vertical<1||vertical>4||data[item+2]>3||!components.TryAdd(data[item],data[item+2]))return Invalid("media_jpeg_frame_invalid");
                    sampling+=horizontal*vertical;
                    }
                // For example, 2x2 luma plus two 1x1 chroma components sum to 6.
                if(sampling>10)return Invalid("media_jpeg_sampling_invalid");
                }
            else if(marker==0xDB){if(!Quantization(data,quantization))return Invalid("media_jpeg_quantization_invalid");}
            else if(marker==0xC4){if(!Huffman(data,dc,ac))return Invalid("media_jpeg_huffman_invalid");}
            else if(marker==0xDD)
                {
                // While the interval stays zero, restart markers in scan data are rejected.
                if(data.Length!=2)return Invalid("media_jpeg_restart_invalid");restartInterval=BinaryPrimitives.ReadUInt16BigEndian(data);
                }
            else if(marker==0xDA)
                {
                if(!frame||data.Length<6)return Invalid("media_jpeg_scan_invalid");
                // A scan header holds a count, two bytes per component and three trailing bytes,
                // so one component needs exactly 6 bytes.
                byte scanComponents=data[0];if(scanComponents<1||scanComponents>components.Count||data.Length!=1+scanComponents*2+3)return Invalid("media_jpeg_scan_invalid");
                int spectral=1+scanComponents*2;byte start=data[spectral],stop=data[spectral+1];int high=data[spectral+2]>>4,low=data[spectral+2]&0x0F;
                // Baseline scans need the full spectral range 0 to 63 and no approximation.
                // Progressive DC scans end at 0, AC scans cover one component, and the high
                // approximation bit is 0 or low plus 1.
                if((!progressive&&(start!=0||stop!=63||high!=0||low!=0))||(progressive&&(start>63||stop>63||start>stop||start==0&&stop!=0||start>0&&scanComponents!=1||high>13||low>13||high!=0&&high!=low+1)))return Invalid("media_jpeg_scan_invalid");
                // Each component appears once, exists in the frame and has its quantization table
                // defined. A DC table is required for baseline or first DC scans, and an AC table
                // for baseline or AC scans.
                HashSet<byte>selected=new();for(int n=0;n<scanComponents;n++){byte component=data[1+n*2],selector=data[2+n*2];int tdc=selector>>4,tac=selector&0x0F;if(!selected.Add(component)||!components.TryGetValue(component,out byte quantizationId)||!quantization[quantizationId]||tdc>3||tac>3||(!progressive||(start==0&&high==0))&&!dc[tdc]||(!progressive||start>0)&&!ac[tac])return Invalid("media_jpeg_scan_tables_invalid");}
                // Setting end lets a later end marker succeed.
                end=true;bool entropy=false;int restart=0;
                while(offset<bytes.Length)
                    {
                    if(bytes[offset]!=0xFF){entropy=true;offset++;}
                    else
                        {
                        // stuff keeps the position of the first 0xFF so that a real marker is
                        // re-read by the outer loop.
                        int stuff=offset++;while(offset<bytes.Length&&bytes[offset]==0xFF)offset++;
                        if(offset>=bytes.Length)return Invalid("media_jpeg_truncated");
                        byte after=bytes[offset];
                        // FF followed by 00 is a stuffed data byte.
                        if(after==0){entropy=true;offset++;}
                        else if(after is>= 0xD0 and<=0xD7)
                            {
                            // Restart markers must cycle D0 through D7 in order and wrap back to
                            // D0, and each one counts against the segment cap.
                            if(++segments>MaxSegments)return Invalid("media_structure_limit");if(restartInterval==0||after!=0xD0+restart)return Invalid("media_jpeg_restart_invalid");restart=(restart+1)%8;offset++;
                            }
                        else {offset=stuff;break;}
                        }
                    }
                // A scan with no data bytes before the next marker is invalid.
                if(!entropy)return Invalid("media_jpeg_scan_empty");
                }
            else if(marker is not(>= 0xE0 and<=0xEF or 0xFE))
                return Result(hash,"image/jpeg",bytes.Length,"unsupported","media_jpeg_coding_unsupported",width,height);
            }
        // Reached when the input ends before an end-of-image marker.
        return Invalid("media_jpeg_end_required");
        }
    private static readonly UTF8Encoding StrictUtf8=new(false,true);
    }
