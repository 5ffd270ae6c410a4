// Tests of the wallet pages through their bindings, against the chain stand-in (CHAIN_URL, default
// http://127.0.0.1:8545; CHAIN_ADDRESSES, the file its chain.js wrote).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Nethereum.RPC.Eth.DTOs;
using Nethereum.UI.Core.ViewModels;
using Nethereum.UI.Core.Views;
using Nethereum.Web3;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.DataGrid;
using Xamarin.Forms.PlatformServices;
using Xunit;

/// <summary>One test per wallet page, then the bad input of the token entry.</summary>
public class ViewsTests
{
    /// <summary>
    /// Uses CHAIN_URL, falling back to a node on localhost port 8545.
    /// </summary>
    private static readonly Web3 Chain = new Web3(Environment.GetEnvironmentVariable("CHAIN_URL") ?? "http://127.0.0.1:8545");

    /// <summary>
    /// The PZLR address is read from the JSON file named by CHAIN_ADDRESSES when the class is first
    /// used.
    /// </summary>
    private static readonly string Pzlr = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("CHAIN_ADDRESSES")))
        .RootElement.GetProperty("PZLR").GetString();

    static ViewsTests()
    {
        // Initializes the headless platform services once, before any page is constructed.
        HeadlessPlatformServices.Init();
    }

    [Fact]
    public void TokenEntryPageSavesTheTokenTypedIn()
    {
        List<Token> tokens = new List<Token>();
        TokenEntryPage page = new TokenEntryPage { ViewModel = new TokenEntryViewModel(tokens) };
        // The page's Entry controls in layout order. The tests use index 0 as the name, 1 as the
        // address, 2 as the symbol and 3 as the decimal places.
        List<Entry> fields = ((StackLayout)page.Content).Children.OfType<Entry>().ToList();

        // The name goes in through the view model and the rest through the controls, so both
        // binding directions are checked.
        page.ViewModel.TokenName = "Puzzler";
        fields[1].Text = Pzlr;
        fields[2].Text = "PZLR";
        fields[3].Text = "18";
        // The first toolbar item is the save command. Saving must append one Token, with the
        // decimal places parsed to the int 18.
        page.ToolbarItems[0].Command.Execute(null);

        Assert.Equal("Puzzler", fields[0].Text);
        Assert.Equal((Pzlr, "PZLR", "18"), (page.ViewModel.TokenAddress, page.ViewModel.Symbol, page.ViewModel.DecimalPlaces));
        Token token = Assert.Single(tokens);
        Assert.Equal(("Puzzler", Pzlr, "PZLR", 18), (token.Name, token.Address, token.Symbol, token.DecimalPlaces));
    }

    [Fact]
    public async Task AccountBalanceSummaryPageListsTheBalancesOnRefresh()
    {
        List<Token> tokens = new List<Token> { new Token { Name = "Puzzler", Address = Pzlr, Symbol = "PZLR", DecimalPlaces = 18 } };
        AccountBalanceSummaryPage page = new AccountBalanceSummaryPage { ViewModel = new AccountBalanceSummaryViewModel(Chain, await Account(), tokens) };
        ListView list = (ListView)((AbsoluteLayout)page.Content).Children[0];
        List<bool> busy = new List<bool>();
        // Records IsRefreshing on each change, so the test can check the list goes busy and back
        // exactly once.
        list.PropertyChanged += (sender, e) => busy.AddRange(e.PropertyName == nameof(ListView.IsRefreshing) ? new[] { list.IsRefreshing } : new bool[0]);

        await ((ReactiveCommand<Unit, Unit>)list.RefreshCommand).Execute();

        // Each templated cell flattened to its label texts: the symbol, then the balance.
        List<string[]> rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems.Select(cell => Texts(cell).ToArray()).ToList();
        Assert.Equal(new[] { true, false }, busy);
        Assert.Equal(2, rows.Count);
        Assert.Equal("ETH", rows[0][0]);
        // ETH comes first, with whatever positive balance the first account has. PZLR follows as
        // 1000000, shown in whole tokens at 18 decimal places.
        Assert.True(decimal.Parse(rows[0][1]) > 0);
        Assert.Equal(new[] { "PZLR", "1000000" }, rows[1]);
    }

    [Fact]
    public async Task TransactionHistoryPageShowsTheTransactionsWithTheirStatus()
    {
        string account = await Account();
        TransactionHistoryPage page = new TransactionHistoryPage { ViewModel = new TransactionHistoryViewModel(Chain, account) };
        DataGrid grid = (DataGrid)page.Content;

        await ((ReactiveCommand<Unit, Unit>)grid.PullToRefreshCommand).Execute();

        // Every grid child flattened to its label texts; the first row is the header.
        List<string[]> rows = grid.Children.Select(row => Texts(row).ToArray()).ToList();
        Assert.Equal(new[] { "Transaction Hash", "Status" }, rows[0]);
        Assert.True(rows.Count >= 5, "the deployer's four transactions");
        Assert.Equal("Success", rows[1][1]);
        // The first data row must be the PZLR deployment. Its receipt's ContractAddress is
        // compared without case, since hex addresses may differ in letter case.
        TransactionReceipt first = await Chain.Eth.Transactions.GetTransactionReceipt.SendRequestAsync(rows[1][0]);
        Assert.Equal(Pzlr, first.ContractAddress, ignoreCase: true);
        Assert.False(grid.IsRefreshing);
    }

    /// <summary>
    /// Each row pairs an address and a decimal-places text, where one or both differ from the
    /// well-formed pair in the last three rows. Saving must add no token.
    /// </summary>
    [Theory]
    [InlineData("0x1234", "18")]
    [InlineData("0xg78a0f7e598cc8b0bb87894b0f60dd2a88d6a8ab", "18")]
    [InlineData("e78a0f7e598cc8b0bb87894b0f60dd2a88d6a8ab00", "18")]
    [InlineData("0xe78a0f7e598cc8b0bb87894b0f60dd2a88d6a8ab", "1.5")]
    [InlineData("0xe78a0f7e598cc8b0bb87894b0f60dd2a88d6a8ab", "-1")]
    [InlineData("0xe78a0f7e598cc8b0bb87894b0f60dd2a88d6a8ab", "")]
    public void TokenEntryPageDoesNotSaveBadInput(string address, string decimalPlaces)
    {
        List<Token> tokens = new List<Token>();
        TokenEntryPage page = new TokenEntryPage { ViewModel = new TokenEntryViewModel(tokens) };
        List<Entry> fields = ((StackLayout)page.Content).Children.OfType<Entry>().ToList();

        fields[1].Text = address;
        fields[3].Text = decimalPlaces;
        page.ToolbarItems[0].Command.Execute(null);

        Assert.Empty(tokens);
    }

    private static async Task<string> Account()
    {
        // The node's first account serves as the wallet account.
        return (await Chain.Eth.Accounts.SendRequestAsync())[0];
    }

    // The texts of the labels in an element, in order
    private static IEnumerable<string> Texts(Element element)
    {
        // Walks logical children depth first, taking each Label's text and descending into
        // everything else.
        return element is Label label ? new[] { label.Text } : ((IElementController)element).LogicalChildren.SelectMany(Texts);
    }
}
