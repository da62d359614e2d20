/*
 * Reads an ATAS package's file list from JSON and checks it against a product artifact. Read turns
 * each array element into an AtasPackageFile and treats a missing optional flag as false. Validate
 * first validates the artifact. It then requires the first file to be that artifact's DLL and
 * allows at most one extra WAV file under the assembly's Sounds folder, but only for a high enough
 * client version. ValidateWave checks the sound bytes themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELTAVEX.Shared;

public sealed record AtasPackageFile(string Source,string Destination,string Sha256,long Size,bool Optional);
public static class AtasPackageFiles
{
    public const string SoundMinimumClient="1.0.57";
    public const int MaximumSoundBytes=4194304;
    /// <summary>
    /// A null source, destination or sha256 string becomes an empty string, which then fails the
    /// hash check in Validate. A missing required property makes GetProperty throw.
    /// </summary>
    public static AtasPackageFile[] Read(JsonElement files)=>files.EnumerateArray().Select(f=>new AtasPackageFile(f.GetProperty("source").GetString()??"",f.GetProperty("destination").GetString()??"",f.GetProperty("sha256").GetString()??"",f.GetProperty("size").GetInt64(),f.TryGetProperty("optional",out JsonElement o)&&o.GetBoolean())).ToArray();
    public static void Validate(AtasProductArtifact artifact,IReadOnlyList<AtasPackageFile> files,string minimumClient)
    {
        AtasProductArtifacts.Validate(artifact);
        if(files is null||files.Count<1||files.Count>2)throw new InvalidDataException("ATAS packages require one owned DLL and at most one owned WAV sound.");
        if(files[0].Source!=artifact.DllFileName||files[0].Destination!=artifact.Destination)throw new InvalidDataException("The first ATAS file must be the owned DLL.");
        for(int i=0;i<files.Count;i++)
        {
            AtasPackageFile p=files[i];
            // Each file must be non-optional and non-empty, with a 64-digit hex SHA256. The size
            // limit is 8 MiB for the DLL at index 0 and MaximumSoundBytes (4 MiB) for the sound.
            if(p.Optional||p.Size<=0||p.Size>(i==0?8*1024*1024:MaximumSoundBytes)||p.Sha256?.Length!=64||!p.Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid required ATAS file size or SHA256.");
            if(i==0)continue;
            // This is reached only for the second file. A minimum client of "1.0.56" compares
            // lower than 1.0.57 and is rejected, and so is a value that cannot be parsed.
            if(!Version.TryParse(minimumClient,out Version? client)||client<Version.Parse(SoundMinimumClient))throw new InvalidDataException("ATAS sound packages require Control Center 1.0.57 or later.");
            // For example, Sounds/alert_1.wav is accepted: a leading letter or digit, at most 80
            // name characters, and a base name that is not a device name such as CON. Its
            // destination must then be Indicators/<AssemblyName>/Sounds/alert_1.wav.
            if(p.Source is null||!Regex.IsMatch(p.Source,@"\ASounds/[A-Za-z0-9][A-Za-z0-9_-]{0,79}\.wav\z")||Regex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(p.Source),@"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",RegexOptions.IgnoreCase)||p.Destination!="Indicators/"+artifact.AssemblyName+"/"+p.Source)throw new InvalidDataException("ATAS sounds must use the owned assembly's Sounds folder and a safe WAV filename.");
        }
    }
    public static void ValidateWave(byte[] bytes)
    {
        // The file needs at least a 44-byte header. Bytes 4 to 7, read as a UInt32, must equal the
        // length minus 8; for example, a 1008-byte file must declare 1000.
        if(bytes.Length<44||bytes.Length>MaximumSoundBytes||bytes[0]!='R'||bytes[1]!='I'||bytes[2]!='F'||bytes[3]!='F'||bytes[8]!='W'||bytes[9]!='A'||bytes[10]!='V'||bytes[11]!='E'||BitConverter.ToUInt32(bytes,4)!=bytes.Length-8)throw new InvalidDataException("ATAS sound must be a bounded RIFF/WAVE file.");
    }
}
