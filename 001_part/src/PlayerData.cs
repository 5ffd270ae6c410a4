/*
 * Carries a player's account and action fields as strings and checks that its timestamp is recent.
 */
using System;
using Net.Shared;

public class PlayerData
{
	public string address = "";
	public string balance = "0";
	public string timestamp = "";
	public string action = "";
	public string tokens = "";
	public string transaction;
	public string signature;

	public bool validate() {    
		// The timestamp is parsed as local time. Only an age of 0 to under 30 seconds passes: 10 s
		// old is true, a future time or 30 s old is false.
		TimeSpan difference = DateTime.Now.Subtract(DateTime.Parse(timestamp));

		if (difference.TotalSeconds >= 0 && difference.TotalSeconds < 30) return true;

		return false;
	}
}
