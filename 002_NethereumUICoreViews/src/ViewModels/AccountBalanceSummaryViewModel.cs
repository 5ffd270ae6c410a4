/*
 * Holds an account's ether balance and each saved token's ERC-20 balance for a view to bind to.
 * RefreshItemsCommand runs RefreshItemsAsync, which raises IsBusy, asks the node for the account's
 * wei balance and then calls balanceOf on each token's contract, in the collection's order.
 * TokensBalanceSummary is replaced only after every query has returned. The token collection is
 * kept as passed, so tokens added to that same collection later are read on the next refresh.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Reactive;
using System.Threading.Tasks;
using Nethereum.Contracts.Standards.ERC20.ContractDefinition;
using Nethereum.Util;
using Nethereum.Web3;
using ReactiveUI;

namespace Nethereum.UI.Core.ViewModels
{
    /// <summary>The account's ether and saved tokens' balances, read from the node on refresh.</summary>
    public class AccountBalanceSummaryViewModel : ReactiveObject
    {
        private readonly IWeb3 web3;
        private readonly string account;
        private readonly IEnumerable<Token> tokens;
        private bool isBusy;
        /// <summary>
        /// Starts as an empty list, so a view bound before the first refresh shows no rows rather
        /// than null.
        /// </summary>
        private IList<TokenBalance> tokensBalanceSummary = new List<TokenBalance>();
        private TokenBalance selectedToken;

        public AccountBalanceSummaryViewModel(IWeb3 web3, string account, IEnumerable<Token> tokens)
        {
            this.web3 = web3;
            this.account = account;
            this.tokens = tokens;
            // ReactiveUI runs the task on each Execute; the command reports it can't execute while
            // a run is in progress.
            RefreshItemsCommand = ReactiveCommand.CreateFromTask(RefreshItemsAsync);
        }

        public string Title => "Account Balance";

        public string Icon => "wallet.png";

        /// <summary>True while a refresh runs.</summary>
        public bool IsBusy
        {
            get { return isBusy; }
            // The private setters raise PropertyChanged only when the value differs, so only this
            // class can change busy state and rows.
            private set { this.RaiseAndSetIfChanged(ref isBusy, value); }
        }

        public IList<TokenBalance> TokensBalanceSummary
        {
            get { return tokensBalanceSummary; }
            private set { this.RaiseAndSetIfChanged(ref tokensBalanceSummary, value); }
        }

        /// <summary>
        /// Set by the view's selection; nothing in this class reads it.
        /// </summary>
        public TokenBalance SelectedToken
        {
            get { return selectedToken; }
            set { this.RaiseAndSetIfChanged(ref selectedToken, value); }
        }

        public ReactiveCommand<Unit, Unit> RefreshItemsCommand { get; }

        // Reads the ether balance, then each saved token's balanceOf the account
        private async Task RefreshItemsAsync()
        {
            IsBusy = true;
            try
            {
                // Ether comes first as a row with symbol "ETH", converted from wei with 18
                // decimals, so 1500000000000000000 wei shows as 1.5.
                BigInteger wei = await web3.Eth.GetBalance.SendRequestAsync(account);
                List<TokenBalance> balances = new List<TokenBalance> { new TokenBalance("ETH", UnitConversion.Convert.FromWei(wei)) };
                var balanceOf = web3.Eth.GetContractQueryHandler<BalanceOfFunction>();
                foreach (Token token in tokens)
                {
                    // A failing query throws out of the loop; the finally clears IsBusy and the
                    // previous summary stays in place.
                    BigInteger units = await balanceOf.QueryAsync<BigInteger>(token.Address, new BalanceOfFunction { Owner = account });
                    // Raw units are scaled by the token's own decimal places: 12345 units with 2
                    // decimal places become 123.45.
                    balances.Add(new TokenBalance(token.Symbol, UnitConversion.Convert.FromWei(units, token.DecimalPlaces)));
                }
                // Assigning a new list, rather than filling the old one, raises a single change
                // per refresh.
                TokensBalanceSummary = balances;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>One row of the balance summary.</summary>
    public class TokenBalance
    {
        public TokenBalance(string symbol, decimal balance)
        {
            Symbol = symbol;
            Balance = balance;
            // The image name is the lower-cased symbol plus ".png", so "PZLR" gives "pzlr.png"; a
            // null symbol gives ".png".
            TokenImgUrl = symbol?.ToLowerInvariant() + ".png";
        }

        public string Symbol { get; }

        public decimal Balance { get; }

        public string TokenImgUrl { get; }
    }
}
