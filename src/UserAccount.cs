/*
 * Holds the signed-in account's profile; the window shows Name and WalletBalance, a count of cents
 * formatted by Money.FromCents.
 */
namespace BountyTrainer.Client;

/// <summary>The signed-in person's account.</summary>
public sealed class UserAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Role { get; set; }
    public string? Bio { get; set; }
    public string? Hardware { get; set; }
    public int WalletBalance { get; set; }
    public int TotalEarned { get; set; }
}
