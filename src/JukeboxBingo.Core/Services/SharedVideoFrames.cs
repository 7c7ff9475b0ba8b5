/*
 * Passes video frames between processes through a named shared-memory block guarded by a named
 * mutex. The creating side (no name given) makes a new block under a random GUID name and writes
 * frames; a side given that name opens it read-only and polls with Read. The block starts with a
 * 64-byte header (frame counter at 0, width at 8, height at 12, stride at 16, timestamp at 24),
 * followed by the pixels.
 */
using System.Runtime.Versioning;using System.IO.MemoryMappedFiles;using System.Runtime.InteropServices;
namespace JukeboxBingo.Core;
[SupportedOSPlatform("windows")]
public sealed class SharedVideoFrames:IDisposable
{
    const int Header=64;
    public const int SlideWidth=1280,SlideHeight=768,SlideStride=5120,SlideFrameBytes=3932160;
    const string SlidePrefix="Local\\JukeboxBingo.IsolatedSlides.";
    readonly int capacity;
    public string Name{get;}
    readonly MemoryMappedFile map;readonly MemoryMappedViewAccessor view;readonly Mutex gate;byte[] copy=[];
    public SharedVideoFrames(string? name=null,bool compactSlide=false)
    {
        const string Prefix="Local\\JukeboxBingo.SlideVideo.";
        Name=name??(compactSlide?SlidePrefix:Prefix)+Guid.NewGuid().ToString("N");
        string prefix=Name.StartsWith(SlidePrefix,StringComparison.Ordinal)?SlidePrefix:Prefix;
        // A name passed in must be one of the two prefixes followed by a 32-hex-digit GUID.
        if(!Name.StartsWith(prefix,StringComparison.Ordinal)||!Guid.TryParseExact(Name[prefix.Length..],"N",out _))throw new ArgumentException("Invalid video channel.");
        // Slide channels hold exactly one 1280x768 frame at 4 bytes per pixel (3,932,160 bytes);
        // others hold up to 1920x1088 at 4 bytes per pixel.
        capacity=Header+(prefix==SlidePrefix?SlideFrameBytes:1920*1088*4);
        gate=new(false,Name+".gate");
        try{map=name is null?MemoryMappedFile.CreateNew(Name,capacity):MemoryMappedFile.OpenExisting(Name,MemoryMappedFileRights.Read);
            try{view=map.CreateViewAccessor(0,capacity,name is null?MemoryMappedFileAccess.ReadWrite:MemoryMappedFileAccess.Read);}catch{map.Dispose();throw;}
        }catch{gate.Dispose();throw;}
    }
    /// <summary>
    /// Does not wait: a busy mutex makes the caller skip this frame, and an abandoned one counts as
    /// acquired.
    /// </summary>
    bool Enter(){try{return gate.WaitOne(0);}catch(AbandonedMutexException){return true;}}
    public void Write(nint pixels,int width,int height,int stride,long timestamp)
    {
        int bytes=checked(stride*height);if(width<=0||height<=0||bytes>capacity-Header||!Enter())return;
        // Incrementing the counter at offset 0 is how Read notices a new frame.
        try{if(copy.Length!=bytes)copy=new byte[bytes];Marshal.Copy(pixels,copy,0,bytes);view.WriteArray(Header,copy,0,bytes);view.Write(8,width);view.Write(12,height);view.Write(16,stride);view.Write(24,timestamp);view.Write(0,view.ReadInt64(0)+1);}
        finally{gate.ReleaseMutex();}
    }
    public bool WriteSlide(byte[] pixels,long timestamp)
    {
        if(pixels.Length!=SlideFrameBytes||capacity!=Header+SlideFrameBytes||!Enter())return false;
        try{view.WriteArray(Header,pixels,0,pixels.Length);view.Write(8,SlideWidth);view.Write(12,SlideHeight);view.Write(16,SlideStride);view.Write(24,timestamp);view.Write(0,view.ReadInt64(0)+1);return true;}
        finally{gate.ReleaseMutex();}
    }
    public bool Read(ref long sequence,ref byte[] pixels,out int width,out int height,out int stride,out long timestamp)
    {
        width=height=stride=0;timestamp=0;if(!Enter())return false;
        try{
            // Zero means nothing has been written yet; an unchanged counter means the caller
            // already has this frame.
            long current=view.ReadInt64(0);if(current==0||current==sequence)return false;
            width=view.ReadInt32(8);height=view.ReadInt32(12);stride=view.ReadInt32(16);timestamp=view.ReadInt64(24);
            int bytes=checked(stride*height);if(width<=0||width>1920||height<=0||height>1088||stride<width*4||bytes>capacity-Header)return false;
            if(pixels.Length!=bytes)pixels=new byte[bytes];view.ReadArray(Header,pixels,0,bytes);sequence=current;return true;
        }finally{gate.ReleaseMutex();}
    }
    public void Dispose(){view.Dispose();map.Dispose();gate.Dispose();}
}
