/*
 * Nethereum ABI bindings for the token contract. approve, balanceOf and tokenPriceInWei declare
 * return types, and the latter two have output DTOs that decode their single uint256 result by
 * position. mint, withdraw and redeem declare no return type. Each Parameter number gives the
 * argument's position in the encoded call.
 */
using System.Numerics;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;

namespace Puzzlr.Contracts.Token.ContractDefinition
{
    /// <summary>
    /// Encodes the spender address first and the uint256 amount second; the bool result has no
    /// output DTO here.
    /// </summary>
    [Function("approve", "bool")]
    public class ApproveFunction : FunctionMessage
    {
        [Parameter("address", "spender", 1)]
        public virtual string Spender { get; set; }
        [Parameter("uint256", "amount", 2)]
        public virtual BigInteger Amount { get; set; }
    }

    [Function("balanceOf", "uint256")]
    public class BalanceOfFunction : FunctionMessage
    {
        [Parameter("address", "account", 1)]
        public virtual string Account { get; set; }
    }

    [FunctionOutput]
    public class BalanceOfOutputDTO : IFunctionOutputDTO
    {
        [Parameter("uint256", "", 1)]
        public virtual BigInteger ReturnValue1 { get; set; }
    }

    /// <summary>
    /// Takes no arguments; its result is decoded through TokenPriceInWeiOutputDTO.
    /// </summary>
    [Function("tokenPriceInWei", "uint256")]
    public class TokenPriceInWeiFunction : FunctionMessage
    {
    }

    [FunctionOutput]
    public class TokenPriceInWeiOutputDTO : IFunctionOutputDTO
    {
        [Parameter("uint256", "", 1)]
        public virtual BigInteger ReturnValue1 { get; set; }
    }

    [Function("mint")]
    public class MintFunction : FunctionMessage
    {
        [Parameter("uint256", "amount", 1)]
        public virtual BigInteger Amount { get; set; }
    }

    /// <summary>
    /// Arguments are encoded as the pocket address, then the amount.
    /// </summary>
    [Function("withdraw")]
    public class WithdrawFunction : FunctionMessage
    {
        [Parameter("address", "pocket", 1)]
        public virtual string Pocket { get; set; }
        [Parameter("uint256", "amount", 2)]
        public virtual BigInteger Amount { get; set; }
    }

    /// <summary>
    /// Has no parameters, so the encoded call carries only the function selector.
    /// </summary>
    [Function("redeem")]
    public class RedeemFunction : FunctionMessage
    {
    }
}
