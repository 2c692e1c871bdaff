/*
 * Turns an imported document into plain text where a tab separates table cells, a newline ends
 * rows and paragraphs, and a vertical tab marks a line break inside a paragraph or cell. Read
 * sniffs the first bytes: compound files go to BinaryWord, which pulls text from COM structured
 * storage and reshapes tables in TableText; RTF goes to the Rtf tokenizer; anything else is
 * decoded as UTF-16, UTF-8 or a fallback code page, with HTML tags mapped to the same separators.
 * Checks on malformed or oversized input throw the single InvalidDataException built by BadFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WeekDesk {
 static class WordLegacy {
  const int MaxBytes=16*1024*1024;
  [ComImport,Guid("0000000b-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IStorage {
   void CreateStream();
   void OpenStream([MarshalAs(UnmanagedType.LPWStr)]string name,IntPtr reserved,int mode,int reserved2,out IStream stream);
  }
  [DllImport("ole32.dll",CharSet=CharSet.Unicode,ExactSpelling=true,PreserveSig=false)]
  static extern void StgOpenStorage(string path,IntPtr priority,int mode,IntPtr exclusions,int reserved,out IStorage storage);
  /// <summary>
  /// Only two leading bytes choose the compound-file path, where null marks that choice; that
  /// path's size limits are enforced per stream in StreamBytes.
  /// </summary>
  internal static string Read(string path) {
   byte[] file;using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) {
    if(stream.ReadByte()==0xD0&&stream.ReadByte()==0xCF)file=null;
    else {if(stream.Length>MaxBytes)throw BadFile();stream.Position=0;file=new BinaryReader(stream).ReadBytes((int)stream.Length);}
   }
   if(file==null)return BinaryWord(Path.GetFullPath(path));
   // Rtf casts each char back to a byte, so the RTF text must be decoded one char per byte here.
   if(file.Length>=5&&Encoding.ASCII.GetString(file,0,5)=="{\\rtf")
    return Rtf(Encoding.GetEncoding(28591).GetString(file));
   string text;
   // Strict UTF-8 throws on invalid bytes, which selects the fallback code page; a UTF-8 byte
   // order mark survives as U+FEFF and is trimmed on return.
   if(file.Length>=2&&file[0]==0xFF&&file[1]==0xFE)text=Encoding.Unicode.GetString(file,2,file.Length-2);
   else {
    try {text=new UTF8Encoding(false,true).GetString(file);}
    catch(DecoderFallbackException){text=Encoding.GetEncoding(54936).GetString(file);}
   }
   if(text.IndexOf('\0')>=0)throw BadFile();
   // Head, style and script blocks are dropped, whitespace is collapsed, and spaces between tags
   // are removed so markup layout never reaches the output. Entities are decoded last so decoded
   // angle brackets are not read as tags, and a tab just before a newline is removed so rows end
   // cleanly.
   if(Regex.IsMatch(text,@"<(?:html|table)\b",RegexOptions.IgnoreCase)) {
    text=Regex.Replace(text,@"(?is)<(head|style|script)\b[^>]*>.*?</\1\s*>","",
     RegexOptions.None,TimeSpan.FromSeconds(1));
    text=Regex.Replace(text,@"[ \r\n\t]+"," ");text=text.Replace("> <","><");
    text=Regex.Replace(text,@"(?is)<[^>]+>",delegate(Match m) {
     string tag=m.Value.Trim('<','>',' ');
     string name=tag.Split(new[]{' ','\t','\r','\n'})[0].ToLowerInvariant();
     if(name=="/td"||name=="/th")return "\t";
     if(name=="/tr")return "\n";
     if(name=="br"||name=="br/"||name=="/p")return "\v";
     return "";
    },RegexOptions.None,TimeSpan.FromSeconds(1));
    text=WebUtility.HtmlDecode(Regex.Replace(text,@"\t *\n","\n")).Replace('\u00A0',' ');
   }
   return text.TrimStart('\uFEFF');
  }
  static InvalidDataException BadFile() {
   return new InvalidDataException("旧版 Word 文档无法读取，可能已加密或格式不兼容。请另存为未加密的 .docx 后再导入。");
  }
  /// <summary>
  /// Reads the whole stream in one call and rejects an empty stream, one over MaxBytes, or a short
  /// read; the stream is always released.
  /// </summary>
  static byte[] StreamBytes(IStorage storage,string name) {
   IStream stream;storage.OpenStream(name,IntPtr.Zero,0x10,0,out stream);
   try {
    System.Runtime.InteropServices.ComTypes.STATSTG stat;stream.Stat(out stat,1);
    if(stat.cbSize<=0||stat.cbSize>MaxBytes)throw BadFile();
    byte[] result=new byte[(int)stat.cbSize];IntPtr count=Marshal.AllocHGlobal(4);
    try {stream.Read(result,result.Length,count);if(Marshal.ReadInt32(count)!=result.Length)throw BadFile();}
    finally {Marshal.FreeHGlobal(count);}
    return result;
   } finally {Marshal.ReleaseComObject(stream);}
  }
  /// <summary>
  /// The 426-byte minimum keeps every header read in bounds, the last being four bytes at 0x1A6 =
  /// 422. The table block is scanned past entries tagged 1 to the one tagged 2, which holds
  /// pieces+1 four-byte positions followed by pieces eight-byte descriptors, so pcdLen = 12n+4 and
  /// 28 bytes means two pieces. Pieces must run contiguously from position 0 and total textLen;
  /// when the 0x40000000 bit is set the offset is halved and each char takes one byte.
  /// </summary>
  static string BinaryWord(string path) {
   IStorage storage=null;
   try {
    StgOpenStorage(path,IntPtr.Zero,0x20,IntPtr.Zero,0,out storage);
    var document=StreamBytes(storage,"WordDocument");
    if(document.Length<426||BitConverter.ToUInt16(document,0)!=0xA5DC||BitConverter.ToUInt16(document,2)<0xC1)throw BadFile();
    int flags=BitConverter.ToUInt16(document,10);if((flags&0x8100)!=0)throw BadFile();
    var table=StreamBytes(storage,(flags&0x0200)!=0?"1Table":"0Table");
    int textLen=BitConverter.ToInt32(document,0x4C),clx=BitConverter.ToInt32(document,0x1A2),clxLen=BitConverter.ToInt32(document,0x1A6);
    if(textLen<0||textLen>MaxBytes||clx<0||clxLen<5||clxLen>table.Length-clx)throw BadFile();
    int i=clx,end=clx+clxLen;while(i+3<=end&&table[i]==1)i+=3+BitConverter.ToUInt16(table,i+1);
    if(i+5>end||table[i]!=2)throw BadFile();
    int pcdLen=BitConverter.ToInt32(table,i+1);i+=5;
    if(pcdLen<16||pcdLen>end-i||(pcdLen-4)%12!=0)throw BadFile();
    int pieces=(pcdLen-4)/12;var result=new StringBuilder();
    for(int piece=0;piece<pieces&&result.Length<textLen;piece++) {
     int cpStart=BitConverter.ToInt32(table,i+piece*4);
     int cpEnd=Math.Min(textLen,BitConverter.ToInt32(table,i+piece*4+4));
     if(cpStart!=result.Length||cpEnd<cpStart)throw BadFile();
     int descriptor=BitConverter.ToInt32(table,i+(pieces+1)*4+piece*8+2);
     bool ansi=(descriptor&0x40000000)!=0;int offset=(descriptor&0x3FFFFFFF)/(ansi?2:1);
     int byteLen=(cpEnd-cpStart)*(ansi?1:2);
     if(byteLen>document.Length-offset)throw BadFile();
     result.Append((ansi?Encoding.GetEncoding(1252):Encoding.Unicode).GetString(document,offset,byteLen));
    }
    if(result.Length!=textLen)throw BadFile();
    return TableText(result.ToString());
   } catch(COMException){throw BadFile();} finally {if(storage!=null)Marshal.ReleaseComObject(storage);}
  }
  /// <summary>
  /// A span from \x13 through \x14 or \x15 is removed and a leftover \x15 dropped, so only the text
  /// between \x14 and \x15 remains. \a ends a cell and \a\a ends a row; the first row's cell count,
  /// taken from the last \r before the first \a, is applied to each following row until one does
  /// not match. For "A\aB\aC\a\a" the count is 3 and the row becomes "A\tB\tC" plus a newline.
  /// An empty cell also reads as \a\a, so the first row ends at the doubled mark whose count's rows
  /// reach furthest, the nearest on a tie. A \r outside rows ends a paragraph and becomes a newline.
  /// Stray \a outside rows become tabs.
  /// </summary>
  static string TableText(string text) {
   text=Regex.Replace(text,@"\x13[^\x13\x14\x15]*[\x14\x15]","").Replace("\x15","");
   // Keeps \a, \t, \n, \v and \r, which the table pass and the output format rely on.
   text=Regex.Replace(text,@"[\x00-\x06\x08\x0C\x0E-\x1F]","");
   var result=new StringBuilder();int at=0;
   while(at<text.Length) {
    int mark=text.IndexOf('\a',at);int end=mark<0?-1:text.IndexOf("\a\a",mark,StringComparison.Ordinal);
    if(end<0) {
     result.Append(text.Substring(at).Replace('\a','\t').Replace('\r','\n'));break;
    }
    int start=Math.Max(at,text.LastIndexOf('\r',mark)+1);
    result.Append(text.Substring(at,start-at).Replace('\r','\n'));
    int cells=text.Substring(start,end-start).Split('\a').Length;if(cells>128)throw BadFile();
    for(int count=cells+1,cut=end+1,reach=RowsEnd(text,start,cells),far;count<=128&&cut>=0&&cut+1<text.Length;count++,cut=text.IndexOf('\a',cut+1))
     if(text[cut+1]=='\a'&&(far=RowsEnd(text,start,count))>reach){reach=far;cells=count;}
    at=start;
    while(at<text.Length) {
     int next=at;
     for(int cell=0;cell<cells;cell++) {
      int cut=text.IndexOf('\a',next);if(cut<0){next=text.Length;break;}next=cut+1;
     }
     if(next>=text.Length||text[next]!='\a')break;
     result.AppendLine(text.Substring(at,next-at-1).Replace('\r','\v').Replace('\a','\t'));
     at=next+1;
    }
   }
   return result.ToString();
  }
  // Where rows of this many cells, each row closed by one more \a, stop matching from start.
  static int RowsEnd(string text,int start,int cells) {
   return start+new Regex(@"\G(?:(?:[^\a]*\a){"+cells+@"}\a)*").Match(text,start).Length;
  }
  struct Group {
   internal bool Skip;internal bool Table;internal int Fallback;
  }
  static string Rtf(string source) {
   var tokens=new Regex(@"\\(?:'([0-9a-fA-F]{2})|([a-zA-Z]+)(-?[0-9]+)? ?|(.))|[{}]|[^\\{}\r\n]+");
   var group=new Group{Fallback=1};var stack=new Stack<Group>();var result=new StringBuilder();
   var bytes=new List<byte>();var encoding=Encoding.GetEncoding(1252);
   Action flush=delegate {if(bytes.Count==0)return;result.Append(encoding.GetString(bytes.ToArray()));bytes.Clear();};
   int ignore=0;
   int start=0;
   while(start<source.Length) {
    Match match=tokens.Match(source,start);
    if(!match.Success)break;
    start=match.Index+match.Length;string word=match.Groups[2].Value;
    int number;int.TryParse(match.Groups[3].Value,out number);
    if(match.Value=="{") {if(stack.Count<256)stack.Push(group);else throw BadFile();}
    else if(match.Value=="}") {if(stack.Count==0)throw BadFile();group=stack.Pop();}
    else if(word=="bin") {
     if(number<0||number>source.Length-start)throw BadFile();start+=number;
    } else if(!group.Skip) {
     if(match.Groups[1].Success) {
      if(ignore>0)ignore--;else bytes.Add(byte.Parse(match.Groups[1].Value,NumberStyles.HexNumber));
      continue;
     }
     if(match.Value[0]!='\\') {
      foreach(char c in match.Value){if(ignore>0)ignore--;else bytes.Add((byte)c);}
      continue;
     }
     switch(word) {
      case "fonttbl":case "colortbl":case "stylesheet":case "info":case "pict":
      case "object":case "fldinst":case "footer":case "header":case "listtable":
      case "listoverridetable":case "generator":case "xmlnstbl":group.Skip=true;break;
      case "ansicpg":
       flush();switch(number) {
        case 932:case 936:case 950:case 1252:case 65001:
         encoding=Encoding.GetEncoding(number);break;
       }break;
      case "uc":group.Fallback=Math.Max(0,Math.Min(number,16));break;
      case "u":
       flush();result.Append((char)number);ignore=group.Fallback;break;
      case "intbl":group.Table=true;break;
      case "pard":group.Table=false;break;
      case "cell":case "tab":flush();result.Append('\t');break;
      case "line":flush();result.Append('\v');break;
      // Drops the tab left by the row's last \cell before ending the line.
      case "row":flush();if(result.Length>0&&result[result.Length-1]=='\t')result.Length--;result.AppendLine();break;
      case "par":flush();result.Append(group.Table?'\v':'\n');break;
      case "":
       string symbol=match.Groups[4].Value;
       if(symbol=="*")group.Skip=true;
       else if(ignore>0)ignore--;
       else if(symbol=="\\"||symbol=="{"||symbol=="}")bytes.Add((byte)symbol[0]);
       break;
     }
    }
   }
   flush();
   return result.ToString();
  }
 }
}
