namespace TORBETEC.App.Views;

/// <summary>
/// The two words a step carries, keyed for the string catalogue.
/// One step builds one key, in one place.
/// </summary>
public static class OnboardingKeys
  {
  /// <summary>The <c>Id</c> as it is written — first letter up — before its field.</summary>
  public static string For(string id, string field) => $"Onboarding.{char.ToUpperInvariant(id[0])}{id[1..]}.{field}";
  }
