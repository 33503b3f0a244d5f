namespace VMSL.Scenery.Scenery.BglReader;

/// <summary>The sim's en-US texts by key.</summary>
public class LocalizedStrings(Dictionary<string, string> strings)
{
    /// <summary>The text of a key as the sim gives it ("TT:ATCCOM.AC_MODEL_C172.0.text"); an unknown key is given back.</summary>
    public string GetStringValue(string key) => strings.GetValueOrDefault(key[(key.IndexOf(':') + 1)..], key);
}
