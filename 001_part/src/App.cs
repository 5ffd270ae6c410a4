/*
 * Declares plain data holders for contract addresses, server responses, clipboard messages, and
 * purchase and redemption receipts, plus a fixed greeting string. Only EnigmaPuzzleResponse has
 * logic: a freshness check on its timestamp.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using System.Numerics;
using Nethereum.Hex.HexTypes;
using Nethereum.Util;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;

using Nethereum.Unity;
using Nethereum.Web3;
using Nethereum.Hex;
using Nethereum.Contracts;
using Nethereum.RPC.Eth.DTOs;

using Newtonsoft.Json;

using Unity.Netcode;


[System.Serializable]
public class ContractAddresses
{
	public string PZLR;
	public string PUZZLR;

	public ContractAddresses() {}
}

public class EnigmaWebResponse
{
	public string response;
	public string timestamp;

	public EnigmaWebResponse () {}
}

public class EnigmaPuzzleResponse
{
	public string timestamp;
	public string puzzles;
	

	public bool validate()
	{
		// Parses the timestamp and measures its age against the local clock. A null or malformed
		// timestamp makes DateTime.Parse throw rather than return false.
		double elapsed = DateTime.Now.Subtract(DateTime.Parse(timestamp)).TotalSeconds;

		// Accepts only ages from 0 up to, but not including, 30 seconds. A timestamp 10 seconds
		// old passes; one exactly 30 seconds old, or one in the future (negative age), fails.
		if (elapsed >= 0 && elapsed < 30)
			return true;
		
		return false;
	}

	public EnigmaPuzzleResponse () {}
}

[System.Serializable]
public class Clipboard
{
	public ulong clientId;

	public string address;
	public BigInteger hash;
	
	public ClipboardType clipboardType; 

	public BigInteger fromBlock;
	
	public string message;
	public string transaction;

	public ClipboardAction clipboardAction;

	public Clipboard () {}
}


public class RedemptionReceipt
{
	public string receiver;
	public BigInteger amount;
	public BigInteger transaction;

	public RedemptionReceipt() {}
}

public class PUZZLRPurchaseReceipt
{
	public string oper;
    public string from;
    public string to;
    public List<BigInteger> ids;
    public List<BigInteger> values;

	public PUZZLRPurchaseReceipt() {}
}

public static class Signers
{
	public static string connect = "Hey, Mr. Pebble from puzzles.example wants to connect with you! ";
}
