/*
 * Builds the account's transaction list by reading every block from block 0 to the latest and
 * matching each transaction's sender and recipient against the account. RefreshCommand runs
 * RefreshAsync, which raises IsRefreshing, fetches each block with its full transactions and
 * fetches a receipt for each match to label it Success or Failed. Transactions is replaced only
 * once the whole scan finishes. The requests run one after another: one per block, plus one per
 * matching transaction.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Reactive;
using System.Threading.Tasks;
using Nethereum.Hex.HexTypes;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.Util;
using Nethereum.Web3;
using ReactiveUI;

namespace Nethereum.UI.Core.ViewModels
{
    /// <summary>The account's transactions, found by scanning the node's blocks, with each receipt's status.</summary>
    public class TransactionHistoryViewModel : ReactiveObject
    {
        private readonly IWeb3 web3;
        private readonly string account;
        private bool isRefreshing;
        /// <summary>
        /// Starts as an empty list, so a bound grid shows no rows before the first refresh.
        /// </summary>
        private IList<TransactionSummary> transactions = new List<TransactionSummary>();

        public TransactionHistoryViewModel(IWeb3 web3, string account)
        {
            this.web3 = web3;
            this.account = account;
            // The command reports it can't execute while a scan is running.
            RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        }

        public string Title => "Transactions";

        public string Icon => "history.png";

        /// <summary>True while a refresh runs.</summary>
        public bool IsRefreshing
        {
            get { return isRefreshing; }
            private set { this.RaiseAndSetIfChanged(ref isRefreshing, value); }
        }

        public IList<TransactionSummary> Transactions
        {
            get { return transactions; }
            private set { this.RaiseAndSetIfChanged(ref transactions, value); }
        }

        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

        // Scans every block, oldest first, for transactions from or to the account
        private async Task RefreshAsync()
        {
            IsRefreshing = true;
            try
            {
                List<TransactionSummary> found = new List<TransactionSummary>();
                // The latest block number is read once, so blocks mined during the scan wait for
                // the next refresh.
                BigInteger last = await web3.Eth.Blocks.GetBlockNumber.SendRequestAsync();
                // The bound is inclusive, so a chain whose latest block is 0 still scans that
                // block.
                for (BigInteger number = 0; number <= last; number++)
                {
                    BlockWithTransactions block = await web3.Eth.Blocks.GetBlockWithTransactionsByNumber.SendRequestAsync(new HexBigInteger(number));
                    foreach (Transaction transaction in block.Transactions)
                    {
                        // The address comparison ignores letter case, and the OR adds a
                        // transaction from the account to itself only once.
                        if (account.IsTheSameAddress(transaction.From) || account.IsTheSameAddress(transaction.To))
                        {
                            TransactionReceipt receipt = await web3.Eth.Transactions.GetTransactionReceipt.SendRequestAsync(transaction.TransactionHash);
                            // Succeeded() reads the receipt's status field, which the summary
                            // turns into one of the two status strings.
                            found.Add(new TransactionSummary(transaction.TransactionHash, receipt.Succeeded() ? "Success" : "Failed"));
                        }
                    }
                }
                // Assigned only after the full scan, so a failed request leaves the previous list
                // showing.
                Transactions = found;
            }
            finally
            {
                IsRefreshing = false;
            }
        }
    }

    /// <summary>One row of the transaction history.</summary>
    public class TransactionSummary
    {
        /// <summary>
        /// A plain pair of hash and status text, fixed at construction.
        /// </summary>
        public TransactionSummary(string transactionHash, string status)
        {
            TransactionHash = transactionHash;
            Status = status;
        }

        public string TransactionHash { get; }

        public string Status { get; }
    }
}
