// Stand-in for the maker's PUZZLR token contract (ERC-1155 like), which can't be had: only what the game calls.
// SPDX-License-Identifier: MIT
pragma solidity ^0.8.0;

contract PUZZLR {
    address private immutable owner;
    uint256 public latestTokenId;

    mapping(uint256 => mapping(address => uint256)) private balances;
    mapping(address => mapping(address => bool)) public isApprovedForAll;

    event TransferBatch(address indexed operator, address indexed from, address indexed to, uint256[] ids, uint256[] values);

    constructor() {
        owner = msg.sender;
    }

    function balanceOfBatch(address[] calldata accounts, uint256[] calldata ids) external view returns (uint256[] memory result) {
        require(accounts.length == ids.length, "length mismatch");
        result = new uint256[](accounts.length);
        for (uint256 i = 0; i < accounts.length; i++) {
            result[i] = balances[ids[i]][accounts[i]];
        }
    }

    function setApprovalForAll(address operator, bool approved) external {
        isApprovedForAll[msg.sender][operator] = approved;
    }

    // Owner mints ids to an account; latestTokenId follows the highest id
    function mintBatch(address to, uint256[] calldata ids, uint256[] calldata values) external {
        require(msg.sender == owner, "not owner");
        require(ids.length == values.length, "length mismatch");
        for (uint256 i = 0; i < ids.length; i++) {
            balances[ids[i]][to] += values[i];
            if (ids[i] > latestTokenId) latestTokenId = ids[i];
        }
        emit TransferBatch(msg.sender, address(0), to, ids, values);
    }
}
