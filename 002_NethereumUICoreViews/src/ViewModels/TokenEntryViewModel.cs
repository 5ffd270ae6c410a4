/*
 * Collects a new token's four fields as strings from a form and, when SaveTokenCommand runs,
 * appends a Token to the collection passed in. That collection is shared with its owner, so a
 * balance view built on the same list sees the token on its next refresh. An entry that fails
 * either check leaves the collection and the fields unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using System.Text.RegularExpressions;
using ReactiveUI;

namespace Nethereum.UI.Core.ViewModels
{
    /// <summary>The fields of a new token; Save adds a valid one to the wallet's tokens.</summary>
    public class TokenEntryViewModel : ReactiveObject
    {
        private readonly ICollection<Token> tokens;
        private string tokenName;
        private string tokenAddress;
        private string symbol;
        private string decimalPlaces;

        public TokenEntryViewModel(ICollection<Token> tokens)
        {
            this.tokens = tokens;
            // The command has no can-execute condition, so Save is always enabled and all checking
            // happens inside SaveToken.
            SaveTokenCommand = ReactiveCommand.Create(SaveToken);
        }

        public string Title => "Add Token";

        public string Icon => "token.png";

        public string TokenName
        {
            get { return tokenName; }
            set { this.RaiseAndSetIfChanged(ref tokenName, value); }
        }

        public string TokenAddress
        {
            get { return tokenAddress; }
            set { this.RaiseAndSetIfChanged(ref tokenAddress, value); }
        }

        public string Symbol
        {
            get { return symbol; }
            set { this.RaiseAndSetIfChanged(ref symbol, value); }
        }

        public string DecimalPlaces
        {
            get { return decimalPlaces; }
            set { this.RaiseAndSetIfChanged(ref decimalPlaces, value); }
        }

        public ReactiveCommand<Unit, Unit> SaveTokenCommand { get; }

        // Saves the token when its address is 0x and 40 hex digits and its decimal places a whole number
        private void SaveToken()
        {
            // A null address becomes "" so the match fails instead of throwing; "0x" followed by
            // exactly 40 hex digits in any mix of letter case passes.
            if (Regex.IsMatch(TokenAddress ?? "", "^0x[0-9a-fA-F]{40}$")
                && int.TryParse(DecimalPlaces, NumberStyles.None, CultureInfo.InvariantCulture, out int places))
            {
                // Name and Symbol aren't checked and may be null or empty, and the same address
                // can be added more than once.
                tokens.Add(new Token { Name = TokenName, Address = TokenAddress, Symbol = Symbol, DecimalPlaces = places });
            }
        }
    }

    /// <summary>A token saved in the wallet.</summary>
    public class Token
    {
        public string Name { get; set; }

        /// <summary>
        /// Kept exactly as typed; balance queries send it to the node as the contract address.
        /// </summary>
        public string Address { get; set; }

        public string Symbol { get; set; }

        /// <summary>
        /// The scale used to turn raw balanceOf units into a decimal balance.
        /// </summary>
        public int DecimalPlaces { get; set; }
    }
}
