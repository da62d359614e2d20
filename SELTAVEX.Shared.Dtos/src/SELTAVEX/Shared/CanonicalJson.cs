/*
 * Produces the UTF-8 bytes of a JSON object with its "signature" property removed, written
 * compactly with relaxed escaping.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELTAVEX.Shared;

public static class CanonicalJson
{
    public static readonly JsonSerializerOptions Options=new()
    {
        WriteIndented=false,
        Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static byte[] BytesWithoutSignature(string json)
    {
        // A non-object root such as an array makes AsObject throw, and a literal null is reported
        // as ArgumentException.
        var root=JsonNode.Parse(json)?.AsObject()
            ?? throw new ArgumentException("Document is not a JSON object",nameof(json));
        // Returns false without error when no signature exists.
        root.Remove("signature");
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(Options));
    }
}
