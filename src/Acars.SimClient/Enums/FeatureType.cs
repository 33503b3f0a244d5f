namespace Acars.SimClient.Enums;

/// <summary>How a feature's address is read; Int is read as an int.</summary>
public enum FeatureType
{
    Int,
    Float,
    IntArray,
    FloatArray
}
