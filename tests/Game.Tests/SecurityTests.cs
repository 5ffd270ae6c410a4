/*
 * Checks the SecurityManager singleton's AES and compression round trips and the exceptions its
 * decryption and encryption raise on malformed input or a replaced key. It also checks the
 * 30-second freshness window that validate applies to PlayerData and EnigmaPuzzleResponse
 * timestamps. The crypto tests boot the Menu scene before reading the singleton.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

public class SecurityTests
{
    /// <summary>
    /// Starts the Menu scene before reading the singleton, so each test gets
    /// SecurityManager.Singleton after a fresh Menu start.
    /// </summary>
    static SecurityManager Security()
    {
        World.Start("Menu");
        return SecurityManager.Singleton;
    }

    [Fact]
    public void AesAndCompressRoundTrip()
    {
        SecurityManager security = Security();
        string secret = "{action='block.purchase', amount=3}";
        string encrypted = security.AESEncryption(secret);
        Assert.NotEqual(secret, encrypted);
        Assert.Equal(secret, security.AESDecryption(encrypted));
        // Accented characters check that encryption and decryption agree on a text encoding beyond
        // plain ASCII.
        Assert.Equal("Café Zoë", security.AESDecryption(security.AESEncryption("Café Zoë")));
        string json = JsonUtility.ToJson(new PuzzleConfiguration { textureCount = 7 });
        Assert.Equal(json, security.Decompress(security.Compress(json)));
    }

    [Fact]
    public void BadInputFailsAsTheCodeFails()
    {
        SecurityManager security = Security();
        Assert.Throws<FormatException>(() => security.AESDecryption("not base64!"));
        // Five bytes are valid base64 but not a whole AES block, so the failure must come from the
        // crypto layer, not from parsing.
        Assert.ThrowsAny<CryptographicException>(() => security.AESDecryption(Convert.ToBase64String(new byte[5])));
        // Reflection replaces the private key field with a five-character string, which the next
        // AESEncryption must reject with a CryptographicException.
        typeof(SecurityManager).GetField("key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(security, "short");
        Assert.ThrowsAny<CryptographicException>(() => security.AESEncryption("x"));
    }

    [Fact]
    public void ValidateAcceptsOnlyUnder30Seconds()
    {
        // The window bounds both directions: now passes, 31 seconds ago fails, and an hour ahead
        // fails too; an unparsable timestamp throws FormatException instead of returning false.
        Assert.True(new PlayerData { timestamp = DateTime.Now.ToString() }.validate());
        Assert.False(new PlayerData { timestamp = DateTime.Now.AddSeconds(-31).ToString() }.validate());
        Assert.False(new PlayerData { timestamp = DateTime.Now.AddHours(1).ToString() }.validate());
        Assert.Throws<FormatException>(() => new PlayerData { timestamp = "yesterday" }.validate());
        Assert.True(new EnigmaPuzzleResponse { timestamp = DateTime.Now.ToString() }.validate());
        Assert.False(new EnigmaPuzzleResponse { timestamp = DateTime.Now.AddSeconds(-31).ToString() }.validate());
        Assert.False(new EnigmaPuzzleResponse { timestamp = DateTime.Now.AddHours(1).ToString() }.validate());
        Assert.Throws<FormatException>(() => new EnigmaPuzzleResponse { timestamp = "" }.validate());
    }
}
