using System.Numerics;

/// <summary>
/// How many of one PUZZLR token an account holds.
/// </summary>
[System.Serializable]
public class PUZZLRBalance
{
    public BigInteger tokenId;
    public BigInteger quantity;
}
