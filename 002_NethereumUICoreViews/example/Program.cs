// Example of the wallet views: with the chain stand-in running (CHAIN_URL, default http://127.0.0.1:8545;
// CHAIN_ADDRESSES, the file its chain.js wrote), fills the three pages from the chain and prints them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using Nethereum.UI.Core.ViewModels;
using Nethereum.UI.Core.Views;
using Nethereum.Web3;
using Xamarin.Forms;
using Xamarin.Forms.DataGrid;
using Xamarin.Forms.PlatformServices;

HeadlessPlatformServices.Init();
Web3 web3 = new Web3(Environment.GetEnvironmentVariable("CHAIN_URL") ?? "http://127.0.0.1:8545");
string addresses = Environment.GetEnvironmentVariable("CHAIN_ADDRESSES") ?? throw new ArgumentException("set CHAIN_ADDRESSES to the file chain.js wrote");
string pzlr = JsonDocument.Parse(File.ReadAllText(addresses)).RootElement.GetProperty("PZLR").GetString();
string account = (await web3.Eth.Accounts.SendRequestAsync())[0];
List<Token> tokens = new List<Token>();

// Token entry: type into the fields, then press Save
TokenEntryPage entry = new TokenEntryPage { ViewModel = new TokenEntryViewModel(tokens) };
List<Entry> fields = ((StackLayout)entry.Content).Children.OfType<Entry>().ToList();
fields[0].Text = "Puzzler";
fields[1].Text = pzlr;
fields[2].Text = "PZLR";
fields[3].Text = "18";
entry.ToolbarItems[0].Command.Execute(null);
Console.WriteLine($"{entry.Title}: {string.Join(", ", fields.Select(field => field.Text))} -> {tokens.Count} token(s) saved");

// Balance summary: one list row per balance
AccountBalanceSummaryPage summary = new AccountBalanceSummaryPage { ViewModel = new AccountBalanceSummaryViewModel(web3, account, tokens) };
await summary.ViewModel.RefreshItemsCommand.Execute();
ListView list = (ListView)((AbsoluteLayout)summary.Content).Children[0];
Console.WriteLine($"{summary.Title} of {account}:");
foreach (Cell cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems)
{
    Console.WriteLine("  " + string.Join(" ", Texts(cell)));
}

// Transaction history: the grid's header and rows
TransactionHistoryPage history = new TransactionHistoryPage { ViewModel = new TransactionHistoryViewModel(web3, account) };
await history.ViewModel.RefreshCommand.Execute();
Console.WriteLine($"{history.Title}:");
foreach (View row in ((DataGrid)history.Content).Children)
{
    Console.WriteLine("  " + string.Join(" | ", Texts(row)));
}

// The texts of the labels in an element, in order
static IEnumerable<string> Texts(Element element)
{
    return element is Label label ? new[] { label.Text } : ((IElementController)element).LogicalChildren.SelectMany(Texts);
}
