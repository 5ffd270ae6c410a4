/*
 * Nethereum ABI bindings for the PUZZLR contract. TransferBatchEventDTO decodes the TransferBatch
 * event from logs. The latestTokenId and balanceOfBatch function messages are read calls, and each
 * has an output DTO for its return. setApprovalForAll declares no return type. In each Parameter
 * attribute, the number is the value's position in the ABI encoding.
 */
using System.Collections.Generic;
using System.Numerics;
using Nethereum.ABI.FunctionEncoding.Attributes;
using Nethereum.Contracts;

namespace Puzzlr.Contracts.PuzzLR.ContractDefinition
{
    /// <summary>
    /// The three indexed addresses are decoded from the log topics; the two unindexed arrays come
    /// from the log data.
    /// </summary>
    [Event("TransferBatch")]
    public class TransferBatchEventDTO : IEventDTO
    {
        [Parameter("address", "operator", 1, true)]
        public virtual string Operator { get; set; }
        [Parameter("address", "from", 2, true)]
        public virtual string From { get; set; }
        [Parameter("address", "to", 3, true)]
        public virtual string To { get; set; }
        /// <summary>
        /// Ids and Values are separate lists, read from the event data in order.
        /// </summary>
        [Parameter("uint256[]", "ids", 4, false)]
        public virtual List<BigInteger> Ids { get; set; }
        [Parameter("uint256[]", "values", 5, false)]
        public virtual List<BigInteger> Values { get; set; }
    }

    [Function("latestTokenId", "uint256")]
    public class LatestTokenIdFunction : FunctionMessage
    {
    }

    [FunctionOutput]
    public class LatestTokenIdOutputDTO : IFunctionOutputDTO
    {
        /// <summary>
        /// The return value has no ABI name, so it is matched by its position, 1.
        /// </summary>
        [Parameter("uint256", "", 1)]
        public virtual BigInteger ReturnValue1 { get; set; }
    }

    [Function("balanceOfBatch", "uint256[]")]
    public class BalanceOfBatchFunction : FunctionMessage
    {
        /// <summary>
        /// Accounts and Ids are encoded as two separate arrays, accounts first.
        /// </summary>
        [Parameter("address[]", "accounts", 1)]
        public virtual List<string> Accounts { get; set; }
        [Parameter("uint256[]", "ids", 2)]
        public virtual List<BigInteger> Ids { get; set; }
    }

    [FunctionOutput]
    public class BalanceOfBatchOutputDTO : IFunctionOutputDTO
    {
        [Parameter("uint256[]", "", 1)]
        public virtual List<BigInteger> ReturnValue1 { get; set; }
    }

    [Function("setApprovalForAll")]
    public class SetApprovalForAllFunction : FunctionMessage
    {
        [Parameter("address", "operator", 1)]
        public virtual string Operator { get; set; }
        [Parameter("bool", "approved", 2)]
        public virtual bool Approved { get; set; }
    }
}
