/*
 * Plain models and display helpers for bounty pools and submitted contributions. PoolSummary keeps
 * raw server values and builds its card text on demand through Money and Labels, so the display
 * strings always follow the stored fields. PoolDetail holds a single pool's full record, and
 * ContributionInput carries one submission. No shared state exists beyond these property values.
 */
using System.Globalization;

namespace BountyTrainer.Client;

public sealed class PoolSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ModelName { get; set; }
    public string Category { get; set; } = "";
    /// <summary>
    /// Amounts are whole cents. For example, a RewardPool of 125050 shows as "$1,250.50" in
    /// RewardDisplay.
    /// </summary>
    public int RewardPool { get; set; }
    public int FundingTarget { get; set; }
    public DateTime? Deadline { get; set; }
    public bool HasDataset { get; set; }
    public string OwnerName { get; set; } = "";
    public int Runs { get; set; }

    public string RewardDisplay => Money.FromCents(RewardPool);
    public string GoalDisplay => "goal " + Money.FromCents(FundingTarget);
    /// <summary>
    /// Category keys that Labels does not recognise are shown exactly as received.
    /// </summary>
    public string CategoryDisplay => Labels.Category(Category);

    /// <summary>"X runs" / "1 run" — how many runs this pool has.</summary>
    public string RunsDisplay => Runs == 1 ? "1 run" : $"{Runs} runs";

    /// <summary>The second line of the pool card: category, run count, and who posted it.</summary>
    public string SubTitle => $"{CategoryDisplay}  ·  {RunsDisplay}  ·  by {OwnerName}";
}

/// <summary>
/// The nullable members (ModelName, Deadline, DatasetUrl, TrainingConfig) may be absent, so readers
/// must handle null.
/// </summary>
public sealed class PoolDetail
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Requirements { get; set; } = "";
    public string? ModelName { get; set; }
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public int RewardPool { get; set; }
    public int FundingTarget { get; set; }
    public DateTime? Deadline { get; set; }
    public string? DatasetUrl { get; set; }
    public string? TrainingConfig { get; set; }
    public string OwnerName { get; set; } = "";
    public int Runs { get; set; }
    /// <summary>True when the signed-in user posted this pool.</summary>
    public bool IsOwner { get; set; }
    public bool Coordinated { get; set; }
}

/// <summary>
/// SubmitWindow fills this in, storing null rather than an empty string for any optional field left
/// blank.
/// </summary>
public sealed class ContributionInput
{
    public string Description { get; set; } = "";
    public string? Url { get; set; }
    public string? Content { get; set; }
    public string? GpuType { get; set; }
    /// <summary>
    /// Holds minutes, not hours. It is null when no time was entered.
    /// </summary>
    public int? ComputeMinutes { get; set; }
}

public static class Money
{
    /// <summary>Cents to a "$12.50" display string.</summary>
    public static string FromCents(int cents) => (cents / 100m).ToString("$#,##0.00", CultureInfo.InvariantCulture);
}

/// <summary>
/// Any key with no matching case, including an empty one, is returned unchanged.
/// </summary>
public static class Labels
{
    /// <summary>Turn an enum key like DATA_LABELING into its display label.</summary>
    public static string Category(string key) => key switch
    {
        "DATA_LABELING" => "Data & labeling",
        "FINE_TUNING" => "Fine-tuning run",
        "RLHF" => "RLHF training",
        "EVALUATION" => "Evaluation run",
        "OTHER" => "Other",
        _ => key
    };
}
