// Stand-in for Nethereum's Unity client (not served by NuGet): coroutine wrappers that hand each call on to
// Nethereum.Web3 against the url they are given, signing with the private key they are given.
using System;
using System.Collections;
using System.Threading.Tasks;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.Unity;
using Nethereum.Web3;
using Nethereum.Web3.Accounts;

namespace Nethereum.Unity
{
    /// <summary>
    /// Runs a call to the node and lets a coroutine wait for it; then Result or Exception holds the outcome.
    /// </summary>
    public abstract class UnityRequest<TResult>
    {
        public TResult Result { get; protected set; }
        public Exception Exception { get; protected set; }

        protected IEnumerator Wait(Func<Task<TResult>> call)
        {
            Result = default;
            Exception = null;
            Task<TResult> task = Task.Run(call);
            while (!task.IsCompleted) yield return null;
            if (task.IsFaulted) Exception = task.Exception.GetBaseException();
            else Result = task.Result;
        }
    }
}

namespace Nethereum.JsonRpc.UnityClient
{
    public class QueryUnityRequest<TFunctionMessage, TResponse> : UnityRequest<TResponse>
        where TFunctionMessage : FunctionMessage, new()
        where TResponse : IFunctionOutputDTO, new()
    {
        readonly string url, defaultAccount;

        public QueryUnityRequest(string url, string defaultAccount)
        {
            this.url = url;
            this.defaultAccount = defaultAccount;
        }

        /// <summary>
        /// Calls the function and decodes its answer into a new TResponse; an empty answer (no contract code there)
        /// leaves the output's defaults.
        /// </summary>
        public IEnumerator Query(TFunctionMessage functionMessage, string contractAddress) =>
            Wait(async () => new TResponse().DecodeOutput(await new Web3.Web3(url).Eth.GetContractQueryHandler<TFunctionMessage>()
                .QueryRawAsync(contractAddress, functionMessage)));
    }

    public class TransactionSignedUnityRequest : UnityRequest<string>
    {
        readonly string url, privateKey;

        public bool UseLegacyAsDefault { get; set; }

        public TransactionSignedUnityRequest(string url, string privateKey)
        {
            this.url = url;
            this.privateKey = privateKey;
        }

        /// <summary>
        /// Signs the function call with the private key and sends it; Result is the transaction hash.
        /// </summary>
        public IEnumerator SignAndSendTransaction<TContractFunction>(TContractFunction function, string contractAddress)
            where TContractFunction : FunctionMessage, new() =>
            Wait(async () =>
            {
                var chainId = await new Web3.Web3(url).Eth.ChainId.SendRequestAsync();
                var web3 = new Web3.Web3(new Account(privateKey, chainId.Value), url);
                web3.TransactionManager.UseLegacyAsDefault = UseLegacyAsDefault;
                return await web3.Eth.GetContractTransactionHandler<TContractFunction>().SendRequestAsync(contractAddress, function);
            });
    }

    public class TransactionReceiptPollingRequest : UnityRequest<TransactionReceipt>
    {
        readonly string url;

        public TransactionReceiptPollingRequest(string url) { this.url = url; }

        /// <summary>
        /// Asks for the receipt until the node has one, waiting the given seconds between tries.
        /// </summary>
        public IEnumerator PollForReceipt(string transactionHash, float secondsToWait)
        {
            while (true)
            {
                yield return Wait(() => new Web3.Web3(url).Eth.Transactions.GetTransactionReceipt.SendRequestAsync(transactionHash));
                if (Result != null || Exception != null) yield break;
                yield return new UnityEngine.WaitForSeconds(secondsToWait);
            }
        }
    }
}
