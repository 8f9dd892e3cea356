namespace Lorvitor.Updates;

static class UpdatePublicKey
{
    /// <summary>
    /// Kept as one Base64 string; changing any character changes the key.
    /// </summary>
    internal const string Value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHJ9mj1BKb6cxnzp1CCfR9hbNZu2/0vr94DuP6vmGr3fyXX6P/2T9FXitB1Uc2g/JWLoy3d9w9A2hEJWAe/rUHQ==";
}
