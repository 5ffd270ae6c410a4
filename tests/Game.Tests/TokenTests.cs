/*
 * Calls the PZLR and PUZZLR contract wrappers against a local chain after a Shop-scene start. It
 * checks price, balances, minting, approvals, ether withdrawal and the purchase URLs they open.
 * Results come back either through a callback passed to a coroutine, collected by Wait, or as a
 * Task, collected by Result; both pump frames until the value is there. The two FunctionMessage
 * classes read allowance and isApprovedForAll straight from the chain through Nethereum, to
 * confirm what the wrappers wrote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;
using Nethereum.Web3;
using UnityEngine;
using Xunit;

/// <summary>
/// ABI binding for the ERC-20 allowance(owner, spender) view. The parameter order numbers must
/// match the contract signature.
/// </summary>
[Function("allowance", "uint256")]
public class AllowanceFunction : FunctionMessage
{
    [Parameter("address", "owner", 1)] public string Owner { get; set; }
    [Parameter("address", "spender", 2)] public string Spender { get; set; }
}

/// <summary>
/// ABI binding for the isApprovedForAll(account, operator) view, in the same parameter order as the
/// contract.
/// </summary>
[Function("isApprovedForAll", "bool")]
public class IsApprovedForAllFunction : FunctionMessage
{
    [Parameter("address", "account", 1)] public string Account { get; set; }
    [Parameter("address", "operator", 2)] public string Operator { get; set; }
}

public class TokenTests
{
    /// <summary>
    /// One Web3 client on Chain.url, shared by all tests for reads that bypass the game's wrappers.
    /// </summary>
    static readonly Web3 web3 = new Web3(Chain.url);

    /// <summary>
    /// A shop start loads Enigma's private key from the key file (its wrong access key then stops only the server).
    /// </summary>
    static ContractAddresses Start()
    {
        // Menu comes first so SecurityManager exists for Run.Keys. Shop then starts with those
        // keys, and an enigmaTimeout of 1 keeps the Reject test's wait short.
        World.Start("Menu");
        string keys = Run.Keys();
        World.Start("Shop", "--keyPath", keys + "/", "--blockchain", Chain.url, "--contractAddresses", Chain.addresses, "--enigmaTimeout", "1",
            "--enigmaUrl", World.enigmaUrl);
        // The Shop start must have read the key file and decrypted it into enigmaPrivateKey.
        Assert.Equal(Chain.enigmaKey, SetupUI.Singleton.enigmaPrivateKey);
        return SetupUI.Singleton.contractAddresses;
    }

    /// <summary>
    /// The callback stores the value and sets done, and frames run for up to 60 seconds until then.
    /// A timeout fails the assertion inside World.Until, so default(T) is never returned silently.
    /// </summary>
    static T Wait<T>(Func<Action<T>, IEnumerator> call)
    {
        T result = default;
        bool done = false;
        SetupUI.Singleton.StartCoroutine(call(r => { result = r; done = true; }));
        World.Until(() => done, 60);
        return result;
    }

    /// <summary>
    /// Same wait for Task-returning calls. Task.Result rethrows a faulted task's error wrapped in
    /// AggregateException.
    /// </summary>
    static T Result<T>(System.Threading.Tasks.Task<T> task)
    {
        World.Until(() => task.IsCompleted, 60);
        return task.Result;
    }

    /// <summary>
    /// Captures console output until an "OpenURL" line appears and keeps the text after it. It then
    /// undoes URL escaping and turns plus signs back into spaces, so the message compares as plain
    /// text.
    /// </summary>
    static string OpenedUrl(Action open) =>
        Uri.UnescapeDataString(World.Printed(open, "OpenURL").Split("OpenURL ")[1].Trim().Replace('+', ' '));

    /// <summary>
    /// Decrypts whatever follows "&amp;encreq=" with the game's SecurityManager.
    /// </summary>
    static string Decrypted(string url) => SecurityManager.Singleton.AESDecryption(url.Split("&encreq=")[1]);

    [Fact]
    public void PZLRPriceBalanceMintAndPurchase()
    {
        ContractAddresses contracts = Start();
        BigInteger price = Wait<BigInteger>(cb => PZLRContract.Singleton.GetLatestPZLRPrice(cb));
        // The price is 10^15 base units, and Chain.enigmaAccount holds 10^24.
        Assert.Equal(BigInteger.Pow(10, 15), price);
        Assert.Equal(BigInteger.Pow(10, 24), Wait<BigInteger>(cb => PZLRContract.Singleton.GetPZLRBalance(Chain.enigmaAccount, cb)));

        // Minting 1000 must raise the balance held at the PZLR contract's own address by exactly
        // 1000.
        BigInteger before = Wait<BigInteger>(cb => PZLRContract.Singleton.GetPZLRBalance(contracts.PZLR, cb));
        Assert.True(Wait<bool>(cb => PZLRContract.Singleton.MintPZLR(1000, cb)));
        Assert.Equal(before + 1000, Wait<BigInteger>(cb => PZLRContract.Singleton.GetPZLRBalance(contracts.PZLR, cb)));

        string url = OpenedUrl(() => PZLRContract.Singleton.PurchasePZLR(3));
        // The message quotes three times the price read above: 3 × 10^15 = 3000000000000000.
        Assert.StartsWith(World.enigmaUrl + "index.cfm?event=block&message=Purchase 3 PZLR for " + price * 3, url);
        Assert.Contains("type='PZLR', amount=3", Decrypted(url));
    }

    [Fact]
    public void ApproveThenRejectAfterTheTimeout()
    {
        ContractAddresses contracts = Start();
        var allowance = web3.Eth.GetContractQueryHandler<AllowanceFunction>();
        // Approve reports the block of its transaction. The allowance from the enigma account to
        // the player must then read 500.
        BigInteger block = Wait<BigInteger>(cb => PZLRContract.Singleton.Approve(Chain.player, "500", cb));
        Assert.True(block > 0);
        Assert.Equal(500, allowance.QueryAsync<BigInteger>(contracts.PZLR, new AllowanceFunction { Owner = Chain.enigmaAccount, Spender = Chain.player }).Result);

        // Reject must take at least the one-second enigmaTimeout of game time, land in a later
        // block than the approval, and leave the allowance at 0.
        float asked = Time.time;
        Assert.True(Wait<BigInteger>(cb => PZLRContract.Singleton.Reject(Chain.player, cb)) > block);
        Assert.True(Time.time - asked >= 1);
        Assert.Equal(0, allowance.QueryAsync<BigInteger>(contracts.PZLR, new AllowanceFunction { Owner = Chain.enigmaAccount, Spender = Chain.player }).Result);
    }

    [Fact]
    public void WithdrawMovesEtherFromTheContractToThePocket()
    {
        ContractAddresses contracts = Start();
        // A fresh address built from the 32 hex digits of a GUID padded with '1' to 40, so its
        // ether balance is expected to start at zero.
        string pocket = "0x" + Guid.NewGuid().ToString("N").PadRight(40, '1');
        // CheckEtherBalance is in whole ether. Withdrawing 10^18 wei lowers it by exactly 1 and
        // credits the pocket with 10^18 wei.
        decimal held = Result(PZLRContract.Singleton.CheckEtherBalance());
        Assert.True(Wait<bool>(cb => PZLRContract.Singleton.WithdrawEtherFromPZLR(pocket, BigInteger.Pow(10, 18), cb)));
        Assert.Equal(held - 1, Result(PZLRContract.Singleton.CheckEtherBalance()));
        Assert.Equal(BigInteger.Pow(10, 18), web3.Eth.GetBalance.SendRequestAsync(pocket).Result.Value);
        // A far larger request, 10^30 wei, must report false through the callback rather than
        // throw.
        Assert.False(Wait<bool>(cb => PZLRContract.Singleton.WithdrawEtherFromPZLR(pocket, BigInteger.Pow(10, 30), cb)));
    }

    [Fact]
    public void PUZZLRAssetsBalancesApprovalAndPurchase()
    {
        ContractAddresses contracts = Start();
        // The player must hold tokens 10000, 10001 and 10002, one of each, through both the asset
        // query and the balance query.
        Assert.Equal(new BigInteger[] { 10000, 10001, 10002 }, Result(PUZZLRContract.Singleton.GetPUZZLRAssets(Chain.player)));
        List<PUZZLRBalance> balances = Wait<List<PUZZLRBalance>>(cb => PUZZLRContract.Singleton.GetPUZZLRBalance(Chain.player, cb));
        Assert.Equal(new BigInteger[] { 10000, 10001, 10002 }, balances.Select(x => x.tokenId));
        Assert.All(balances, x => Assert.Equal(1, x.quantity));

        // Another fresh address, padded with '2' so it differs from the pocket pattern.
        string buyer = "0x" + Guid.NewGuid().ToString("N").PadRight(40, '2');
        Assert.True(Wait<BigInteger>(cb => PUZZLRContract.Singleton.ApprovePuzzLR(buyer, true, cb)) > 0);
        Assert.True(web3.Eth.GetContractQueryHandler<IsApprovedForAllFunction>()
            .QueryAsync<bool>(contracts.PUZZLR, new IsApprovedForAllFunction { Account = Chain.enigmaAccount, Operator = buyer }).Result);

        // The URL message lists the token ids, and the encrypted request carries the same ids and
        // the player's address.
        string url = OpenedUrl(() => PUZZLRContract.Singleton.PurchasePUZZLR(Chain.player, new List<BigInteger> { 10003, 10004 }));
        Assert.Contains("message=Purchase PUZZLR 10003,10004", url);
        Assert.Contains("address='" + Chain.player + "'", Decrypted(url));
        Assert.Contains("tokens=[10003,10004]", Decrypted(url));
    }

    [Fact]
    public void AQueryToAWrongContractGivesNothing()
    {
        ContractAddresses contracts = Start();
        (contracts.PZLR, contracts.PUZZLR) = (contracts.PUZZLR, contracts.PZLR);
        Assert.Equal(0, Wait<BigInteger>(cb => PZLRContract.Singleton.GetPZLRBalance(Chain.enigmaAccount, cb)));
        Assert.Empty(Wait<List<PUZZLRBalance>>(cb => PUZZLRContract.Singleton.GetPUZZLRBalance(Chain.player, cb)));
    }
}
