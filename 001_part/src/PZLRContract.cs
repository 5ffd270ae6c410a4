/*
 * Wraps the fungible token contract at SetupUI.Singleton.contractAddresses.PZLR. It reads an
 * account's token balance, the token price in wei and the ether held at the contract address. It
 * also sends signed legacy approve, mint and withdraw transactions from
 * SetupUI.Singleton.enigmaAccount. Each transaction method fills a function message and yields to
 * the ProcessPZLRTransaction overload that matches its type; that overload sends the message,
 * polls for the receipt and passes the polling request back. PurchasePZLR turns the coroutine
 * price query into an awaitable task before it opens a browser URL with an encrypted request.
 */
using System.Collections;
using System.Numerics;
using Nethereum.JsonRpc.UnityClient;
using UnityEngine;
using Puzzlr.Contracts.Token.ContractDefinition;
using Nethereum.Web3;
using System;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Threading.Tasks;
using TMPro;
using Nethereum.Hex.HexTypes;
using Nethereum.Signer;

public class PZLRContract : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake and read through Singleton, so it is null until this component has
	/// awakened.
	/// </summary>
	public static PZLRContract SharedInstance;

	public static PZLRContract Singleton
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
	/// Because the method is async void, control returns to the caller at the first await, and the
	/// URL opens later, once the price query finishes.
	/// </summary>
	public async void PurchasePZLR(BigInteger quantity)
	{
		var latestPriceTask = new TaskCompletionSource<BigInteger>();
		// The coroutine reports through a callback, so its value is routed into a
		// TaskCompletionSource that this method can await. A failed query gives 0, and sent then
		// becomes 0 too.
		StartCoroutine(Singleton.GetLatestPZLRPrice((BigInteger result) =>
		{
			latestPriceTask.TrySetResult(result);
		}));
		await latestPriceTask.Task;
		BigInteger price = latestPriceTask.Task.Result;
		// Total in wei; for example, price 1000 and quantity 5 give 5000. It appears only in the
		// readable message, and the encrypted record carries just the quantity.
		BigInteger sent = price * quantity;
		var message = $"Purchase {quantity} PZLR for {sent}";
		var tokenData = "{action='block.purchase', timestamp='" + DateTime.Now.ToString() + "', type='PZLR', amount=" + quantity + "}";
		Application.OpenURL(SetupUI.Singleton.enigmaUrl + "index.cfm?event=block&message=" + UnityWebRequest.EscapeURL(message) + "&encreq=" + UnityWebRequest.EscapeURL(SecurityManager.Singleton.AESEncryption(tokenData)));
	}

	/// <summary>
	/// Waits SetupUI.Singleton.enigmaTimeout seconds, then sets spender's allowance from
	/// enigmaAccount to zero. The callback gets the receipt block number, or 0 when no receipt
	/// result is present.
	/// </summary>
	public IEnumerator Reject(string spender, System.Action<BigInteger> callback)
	{
		yield return new WaitForSeconds(SetupUI.Singleton.enigmaTimeout);
		var amount = BigInteger.Parse("0");
		var transactionTransferRequest = new TransactionSignedUnityRequest(SetupUI.Singleton.blockchain, SetupUI.Singleton.enigmaPrivateKey);
		transactionTransferRequest.UseLegacyAsDefault = true;
		var transactionMessage = new ApproveFunction
		{
			Spender = spender,
			Amount = amount
		};
		transactionMessage.FromAddress = SetupUI.Singleton.enigmaAccount;
		yield return StartCoroutine(ProcessPZLRTransaction(transactionTransferRequest, transactionMessage, transactionReceiptPolling => {
			Debug.Log("BlockNumber: " + transactionReceiptPolling.Result?.BlockNumber);
			callback(transactionReceiptPolling.Result?.BlockNumber.Value ?? 0);
		}));
	}

	public IEnumerator Approve(string spender, string amountToApprove, System.Action<BigInteger> callback)
	{
		// amountToApprove must be a decimal integer string; BigInteger.Parse throws on anything
		// else before any request is built.
		var amount = BigInteger.Parse(amountToApprove);
		var transactionTransferRequest = new TransactionSignedUnityRequest(SetupUI.Singleton.blockchain, SetupUI.Singleton.enigmaPrivateKey);
		transactionTransferRequest.UseLegacyAsDefault = true;
		var transactionMessage = new ApproveFunction
		{
			Spender = spender,
			Amount = amount
		};
		transactionMessage.FromAddress = SetupUI.Singleton.enigmaAccount;
		yield return StartCoroutine(ProcessPZLRTransaction(transactionTransferRequest, transactionMessage, transactionReceiptPolling => {
			Debug.Log("BlockNumber: " + transactionReceiptPolling.Result?.BlockNumber);
			// The callback gets the block number, or 0 when no receipt result is present, the same
			// as in Reject.
			callback(transactionReceiptPolling.Result?.BlockNumber.Value ?? 0);
		}));
	}

	/// <summary>
	/// A failed query reports 0, which is the same value an empty balance gives.
	/// </summary>
	public IEnumerator GetPZLRBalance(string account, System.Action<BigInteger> callback)
	{
		var queryResult = new QueryUnityRequest<BalanceOfFunction, BalanceOfOutputDTO>(SetupUI.Singleton.blockchain, SetupUI.Singleton.contractAddresses.PZLR);
		yield return queryResult.Query(new BalanceOfFunction { Account = account }, SetupUI.Singleton.contractAddresses.PZLR);
		if (queryResult.Exception == null)
		{
			callback(queryResult.Result.ReturnValue1);
		}
		else
		{
			callback(0);
		}
	}

	/// <summary>
	/// The callback runs on both success and failure, and PurchasePZLR relies on this to finish its
	/// await. On failure it logs the exception message and passes 0.
	/// </summary>
	public IEnumerator GetLatestPZLRPrice(System.Action<BigInteger> callback)
	{
		var queryResult = new QueryUnityRequest<TokenPriceInWeiFunction, TokenPriceInWeiOutputDTO>(SetupUI.Singleton.blockchain, SetupUI.Singleton.contractAddresses.PZLR);
		yield return queryResult.Query(new TokenPriceInWeiFunction() { }, SetupUI.Singleton.contractAddresses.PZLR);
		if (queryResult.Exception == null)
		{
			callback(queryResult.Result.ReturnValue1);
		}
		else
		{
			Debug.Log("No result returned: " + queryResult.Exception.Message);
			callback(0);
		}
	}

	// Mint tokens to PZLR contract
	public IEnumerator MintPZLR(BigInteger amount, System.Action<bool> callback)
	{
		// The callback gets true only when a receipt arrived and HasErrors is false. A missing
		// receipt makes result?.HasErrors() null, which does not equal false.
		var transactionTransferRequest = new TransactionSignedUnityRequest(SetupUI.Singleton.blockchain, SetupUI.Singleton.enigmaPrivateKey);
		transactionTransferRequest.UseLegacyAsDefault = true;
		var transactionMessage = new MintFunction
		{
			Amount = amount
		};
		transactionMessage.FromAddress = SetupUI.Singleton.enigmaAccount;
		yield return StartCoroutine(ProcessPZLRTransaction(transactionTransferRequest, transactionMessage, transactionReceiptPolling =>{
			var result = transactionReceiptPolling.Result;
			callback(result?.HasErrors() == false);
		}));
	}

	/// <summary>
	/// Asks the contract to pay amount out to address, passed as Pocket. Success is judged the same
	/// way as in MintPZLR.
	/// </summary>
	public IEnumerator WithdrawEtherFromPZLR(string address, BigInteger amount, System.Action<bool> callback)
	{
		var transactionTransferRequest = new TransactionSignedUnityRequest(SetupUI.Singleton.blockchain, SetupUI.Singleton.enigmaPrivateKey);
		transactionTransferRequest.UseLegacyAsDefault = true;
		var transactionMessage = new WithdrawFunction
		{
			Pocket = address,
			Amount = amount
		};
		transactionMessage.FromAddress = SetupUI.Singleton.enigmaAccount;
		yield return StartCoroutine(ProcessPZLRTransaction(transactionTransferRequest, transactionMessage, transactionReceiptPolling =>{
			var result = transactionReceiptPolling.Result;
			callback(result?.HasErrors() == false);
		}));
	}

	public async Task<decimal> CheckEtherBalance()
	{
		var web3 = new Web3(SetupUI.Singleton.blockchain);
		// Reads the ether held at the contract address itself, not at an account.
		HexBigInteger Balance = await web3.Eth.GetBalance.SendRequestAsync(SetupUI.Singleton.contractAddresses.PZLR);
		// FromWei uses 18 decimals by default, so 1500000000000000000 wei becomes 1.5.
		return Nethereum.Web3.Web3.Convert.FromWei(Balance.Value);
	}

	/// <summary>
	/// The compiler picks among these overloads by the message's static type. Each sends to the
	/// PZLR address, polls for the receipt with a 2 second wait and hands the polling request to
	/// callback.
	/// </summary>
	private IEnumerator ProcessPZLRTransaction(TransactionSignedUnityRequest transactionTransferRequest, Puzzlr.Contracts.Token.ContractDefinition.WithdrawFunction transactionMessage, Action<TransactionReceiptPollingRequest> callback)
	{
		yield return transactionTransferRequest.SignAndSendTransaction(transactionMessage, SetupUI.Singleton.contractAddresses.PZLR);
		var transactionTransferHash = transactionTransferRequest.Result;
		var transactionReceiptPolling = new TransactionReceiptPollingRequest(SetupUI.Singleton.blockchain);
		yield return transactionReceiptPolling.PollForReceipt(transactionTransferHash, 2);
		callback(transactionReceiptPolling);
	}

	/// <summary>
	/// Serves Approve and Reject; unlike the mint path, it does not log the hash.
	/// </summary>
	private IEnumerator ProcessPZLRTransaction(TransactionSignedUnityRequest transactionTransferRequest, ApproveFunction transactionMessage, Action<TransactionReceiptPollingRequest> callback)
	{
		yield return transactionTransferRequest.SignAndSendTransaction(transactionMessage, SetupUI.Singleton.contractAddresses.PZLR);
		var transactionTransferHash = transactionTransferRequest.Result;
		var transactionReceiptPolling = new TransactionReceiptPollingRequest(SetupUI.Singleton.blockchain);
		yield return transactionReceiptPolling.PollForReceipt(transactionTransferHash, 2);
		callback(transactionReceiptPolling);
	}
	
	/// <summary>
	/// Serves MintPZLR and logs the transaction hash before polling.
	/// </summary>
	private IEnumerator ProcessPZLRTransaction(TransactionSignedUnityRequest transactionTransferRequest, MintFunction transactionMessage, Action<TransactionReceiptPollingRequest> callback)
	{
		yield return transactionTransferRequest.SignAndSendTransaction(transactionMessage, SetupUI.Singleton.contractAddresses.PZLR);
		var transactionTransferHash = transactionTransferRequest.Result;
		Debug.Log("Transfer txn hash:" + transactionTransferHash);
		var transactionReceiptPolling = new TransactionReceiptPollingRequest(SetupUI.Singleton.blockchain);
		yield return transactionReceiptPolling.PollForReceipt(transactionTransferHash, 2);
		callback(transactionReceiptPolling);
	}

	/// <summary>
	/// Takes a redeem message and follows the same steps as the mint overload.
	/// </summary>
	private IEnumerator ProcessPZLRTransaction(TransactionSignedUnityRequest transactionTransferRequest, RedeemFunction transactionMessage, Action<TransactionReceiptPollingRequest> callback)
	{
		yield return transactionTransferRequest.SignAndSendTransaction(transactionMessage, SetupUI.Singleton.contractAddresses.PZLR);
		var transactionTransferHash = transactionTransferRequest.Result;
		Debug.Log("Transfer txn hash:" + transactionTransferHash);
		var transactionReceiptPolling = new TransactionReceiptPollingRequest(SetupUI.Singleton.blockchain);
		yield return transactionReceiptPolling.PollForReceipt(transactionTransferHash, 2);
		callback(transactionReceiptPolling);
	}
}
