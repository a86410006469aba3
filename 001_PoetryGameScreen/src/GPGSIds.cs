/// <summary>
/// Holds one achievement identifier as a compile-time string constant.
/// </summary>
public static class GPGSIds
{
	public const string achievement_help_me_sayori = "ACHIEVEMENT_ID_PLACEHOLDER";
}
