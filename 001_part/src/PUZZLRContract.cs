/*
 * Reads and changes holdings in the multi-token contract at
 * SetupUI.Singleton.contractAddresses.PUZZLR, over the RPC endpoint in
 * SetupUI.Singleton.blockchain. GetPUZZLRAssets scans TransferBatch logs sent to an account.
 * GetPUZZLRBalance asks balanceOfBatch about every id from earliestTokenId to the latest minted
 * id. ApprovePuzzLR builds a signed legacy transaction from enigmaAccount, and
 * ProcessPUZZLRTransaction sends it and waits for the receipt. Purchases are not sent on chain;
 * they open a browser URL that carries an encrypted request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Nethereum.JsonRpc.UnityClient;
using Nethereum.Web3;
using Puzzlr.Contracts.PuzzLR.ContractDefinition;
using Nethereum.Contracts;
using UnityEngine.Networking;
using System.Threading.Tasks;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.Hex.HexTypes;

public class PUZZLRContract : MonoBehaviour
{
	/// <summary>
	/// Set by Awake to the instance that last ran it, and null before that, so callers must run
	/// after Awake.
	/// </summary>
	public static PUZZLRContract SharedInstance;

	public static PUZZLRContract Singleton
	{
		get
		{
			return SharedInstance;
		}
	}

	void Awake()
	{
		SharedInstance = this;
	}

	/// <summary>
	/// Joins the ids with commas, so 3 and 7 give "3,7". The ids go into a readable message and
	/// into a record passed through SecurityManager.Singleton.AESEncryption, and both are escaped
	/// for the query string. Nothing is awaited or returned.
	/// </summary>
	public void PurchasePUZZLR(string address, List<BigInteger> assets)
	{
		string arrayString = string.Join(",", assets);
		string message = $"Purchase PUZZLR {arrayString}";
		string tokenData = "{action='block.purchase', address='" + address + "', timestamp = '" + DateTime.Now.ToString() + "', type='PUZZLR', tokens=[" + arrayString + "]}";
		// Ping Enigma
		Application.OpenURL(SetupUI.Singleton.enigmaUrl + "index.cfm?event=block&message=" + UnityWebRequest.EscapeURL(message) + "&encreq=" + UnityWebRequest.EscapeURL(SecurityManager.Singleton.AESEncryption(tokenData)));
	}

	/// <summary>
	/// Filters on the event's third indexed parameter, the recipient, from the earliest block. An
	/// id that arrives in several batches is listed once per batch, and outgoing transfers are not
	/// subtracted.
	/// </summary>
	public async Task<List<BigInteger>> GetPUZZLRAssets(string account)
	{
		List<BigInteger> assets = new List<BigInteger>();
		Debug.Log("Query events for TransferBatch");
		Web3 web3 = new Web3(SetupUI.Singleton.blockchain);

		// Setup transfer event handler for token contract
		var transferEventHandler = web3.Eth.GetEvent<TransferBatchEventDTO>(SetupUI.Singleton.contractAddresses.PUZZLR);

		// Create new filter object for the event 'to' address
		HexBigInteger filter = await transferEventHandler.CreateFilterAsync(null, null, new object[] { account }, BlockParameter.CreateEarliest(), null);

		// Query for all events matching the filter
		var changes = await transferEventHandler.GetAllChangesAsync(filter);

		// Loop through the results to collect the token ids
		foreach (EventLog<TransferBatchEventDTO> transferBatch in changes)
		{
			foreach (BigInteger id in transferBatch.Event.Ids)
			{
				assets.Add(id);
			}
		}
		return assets;
	}

	public IEnumerator GetPUZZLRBalance(string account, System.Action<List<PUZZLRBalance>> callback)
	{
		// Stays 0 if the query below fails, so the id loop then only runs when earliestTokenId is
		// 0 or less.
		BigInteger latestTokenId = 0;

		// Get the latest minted token id
		var latestMintedResult = new QueryUnityRequest<LatestTokenIdFunction, LatestTokenIdOutputDTO>(SetupUI.Singleton.blockchain, SetupUI.Singleton.contractAddresses.PUZZLR);
		yield return latestMintedResult.Query(new LatestTokenIdFunction(), SetupUI.Singleton.contractAddresses.PUZZLR);
		if (latestMintedResult.Exception == null)
		{
			latestTokenId = latestMintedResult.Result.ReturnValue1;
		}

		// Loop through the token range
		var queryResult = new QueryUnityRequest<BalanceOfBatchFunction, BalanceOfBatchOutputDTO>(SetupUI.Singleton.blockchain, SetupUI.Singleton.contractAddresses.PUZZLR);
		List<string> accounts = new List<string>();
		List<BigInteger> ids = new List<BigInteger>();
		List<PUZZLRBalance> balances = new List<PUZZLRBalance>();
		// balanceOfBatch pairs accounts[k] with ids[k], so the account is repeated once per id.
		// For example, earliest 1 and latest 3 give ids [1,2,3] and three copies of account.
		for (int i = SetupUI.Singleton.earliestTokenId; i <= latestTokenId; i++)
		{
			accounts.Add(account);
			ids.Add(i);
		}
		yield return queryResult.Query(new BalanceOfBatchFunction { Accounts = accounts, Ids = ids }, SetupUI.Singleton.contractAddresses.PUZZLR);
		if (queryResult.Exception == null)
		{
			// Check for balances
			int j = 0;
			// Balances return in the same order as ids, so j maps each one back to its id, and
			// zero balances are dropped.
			foreach (BigInteger balance in queryResult.Result.ReturnValue1)
			{
				if (balance > 0)
				{
					balances.Add(new PUZZLRBalance
					{
						tokenId = ids[j],
						quantity = balance
					});
				}
				j++;
			}
		}

		// Runs even after a failed balance query, and then gets an empty list.
		callback(balances);
	}

	/// <summary>
	/// The callback gets the receipt's block number, or 0 when no receipt result is present.
	/// </summary>
	public IEnumerator ApprovePuzzLR(string buyerAddress, bool approved, System.Action<BigInteger> callback)
	{
		var transactionTransferRequest = new TransactionSignedUnityRequest(SetupUI.Singleton.blockchain, SetupUI.Singleton.enigmaPrivateKey);
		transactionTransferRequest.UseLegacyAsDefault = true;
		var transactionMessage = new SetApprovalForAllFunction
		{
			Operator = buyerAddress,
			Approved = approved
		};
		transactionMessage.FromAddress = SetupUI.Singleton.enigmaAccount;
		yield return StartCoroutine(ProcessPUZZLRTransaction(transactionTransferRequest, transactionMessage, transactionReceiptPolling => {
			var result = transactionReceiptPolling.Result;
			callback(result?.BlockNumber.Value ?? 0);
		}));
	}

	/// <summary>
	/// Polls for the receipt with a 2 second wait, then hands the polling request itself to
	/// callback so the caller reads Result.
	/// </summary>
	private IEnumerator ProcessPUZZLRTransaction(TransactionSignedUnityRequest transactionTransferRequest, SetApprovalForAllFunction transactionMessage, Action<TransactionReceiptPollingRequest> callback)
	{
		yield return transactionTransferRequest.SignAndSendTransaction(transactionMessage, SetupUI.Singleton.contractAddresses.PUZZLR);
		var transactionTransferHash = transactionTransferRequest.Result;
		Debug.Log("Transfer txn hash:" + transactionTransferHash);
		var transactionReceiptPolling = new TransactionReceiptPollingRequest(SetupUI.Singleton.blockchain);
		yield return transactionReceiptPolling.PollForReceipt(transactionTransferHash, 2);
		callback(transactionReceiptPolling);
	}
}
