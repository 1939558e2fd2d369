/*
 * Attaches job settings to a class; AllowMultiple lets one class carry several, and subclasses do
 * not inherit them.
 */
namespace Talrenia.WebJobs;

[AttributeUsage(
	AttributeTargets.Class,
	AllowMultiple = true,
	Inherited = false)]
public class JobSettingsAttribute : Attribute
{
	public int MinimumFrequencyMinutes { get; set; }
	public bool ManualRunOnly { get; set; }
	public string? DisplayName { get; set; }
	public string? Category { get; set; }
}
