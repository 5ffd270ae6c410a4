// Stand-in for the maker's PZLR token contract, which can't be had: only what the game calls.
// SPDX-License-Identifier: MIT
pragma solidity ^0.8.0;

// ERC-20 like token "PZLR"
contract PZLR {
    address private immutable owner;
    uint256 public immutable tokenPriceInWei;

    mapping(address => uint256) public balanceOf;
    mapping(address => mapping(address => uint256)) public allowance;

    // Fixed price of one token; the deployer starts with a million tokens
    constructor() {
        owner = msg.sender;
        tokenPriceInWei = 1e15;
        balanceOf[msg.sender] = 1_000_000 * 1e18;
    }

    // Holds ether paid for tokens
    receive() external payable {}

    function approve(address spender, uint256 amount) external returns (bool) {
        allowance[msg.sender][spender] = amount;
        return true;
    }

    // Mint tokens to the PZLR contract itself
    function mint(uint256 amount) external {
        require(msg.sender == owner, "not owner");
        balanceOf[address(this)] += amount;
    }

    // Send ether held by the contract to pocket
    function withdraw(address pocket, uint256 amount) external {
        require(msg.sender == owner, "not owner");
        (bool sent, ) = payable(pocket).call{value: amount}("");
        require(sent, "send failed");
    }
}
