// Stand-in chain: ganache on 127.0.0.1 with a deterministic wallet, the stand-in PZLR and PUZZLR
// contracts compiled with solc-js and deployed, their addresses written to the path given.
// Usage: node chain.js <addresses-out.json>   (port 8545, or env CHAIN_PORT)
const fs = require("fs");
const path = require("path");
const ganache = require("ganache");
const solc = require("solc");

const out = process.argv[2];
if (!out) {
  console.error("usage: node chain.js <addresses-out.json>");
  process.exit(2);
}
const port = Number(process.env.CHAIN_PORT || 8545);

// Compile both contracts for ganache's hardfork (shanghai)
function compile() {
  const sources = {};
  for (const name of ["PZLR.sol", "PUZZLR.sol"]) {
    sources[name] = { content: fs.readFileSync(path.join(__dirname, name), "utf8") };
  }
  const input = {
    language: "Solidity",
    sources,
    settings: {
      evmVersion: "shanghai",
      outputSelection: { "*": { "*": ["abi", "evm.bytecode.object", "evm.methodIdentifiers"] } },
    },
  };
  const output = JSON.parse(solc.compile(JSON.stringify(input)));
  const errors = (output.errors || []).filter((e) => e.severity === "error");
  if (errors.length) throw new Error(errors.map((e) => e.formattedMessage).join("\n"));
  return { PZLR: output.contracts["PZLR.sol"].PZLR, PUZZLR: output.contracts["PUZZLR.sol"].PUZZLR };
}

// One 32-byte ABI word (uint or address)
function word(value) {
  return BigInt(value).toString(16).padStart(64, "0");
}

// Calldata for mintBatch(address, uint256[], uint256[])
function mintBatchData(selector, to, ids, values) {
  const array = (items) => word(items.length) + items.map(word).join("");
  return "0x" + selector + word(to) + word(0x60) + word(0x60 + 32 * (1 + ids.length)) + array(ids) + array(values);
}

async function main() {
  const contracts = compile();
  const server = ganache.server({ wallet: { deterministic: true }, logging: { quiet: true } });
  await server.listen(port, "127.0.0.1");
  const provider = server.provider;
  const request = (method, params = []) => provider.request({ method, params });

  const [deployer, player] = await request("eth_accounts");

  // Send a transaction from the deployer and wait for a successful receipt (instant mining)
  async function send(tx) {
    const hash = await request("eth_sendTransaction", [{ from: deployer, gas: "0x2dc6c0", ...tx }]);
    const receipt = await request("eth_getTransactionReceipt", [hash]);
    if (!receipt || receipt.status !== "0x1") throw new Error("transaction failed: " + hash);
    return receipt;
  }

  const PZLR = (await send({ data: "0x" + contracts.PZLR.evm.bytecode.object })).contractAddress;
  const PUZZLR = (await send({ data: "0x" + contracts.PUZZLR.evm.bytecode.object })).contractAddress;

  // 5 ether held by PZLR
  await send({ to: PZLR, value: "0x" + (5n * 10n ** 18n).toString(16) });

  // PUZZLR ids 10000..10002, one each, to the player
  const selector = contracts.PUZZLR.evm.methodIdentifiers["mintBatch(address,uint256[],uint256[])"];
  await send({ to: PUZZLR, data: mintBatchData(selector, player, [10000, 10001, 10002], [1, 1, 1]) });

  fs.writeFileSync(out, JSON.stringify({ PZLR, PUZZLR }) + "\n");
  console.log("chain ready " + out);
}

main().catch((err) => {
  console.error(err);
  process.exit(1);
});
