/*
 * Holds one embedded string constant visible inside the assembly.
 */
namespace Lorvitor.Updates;

static class UpdatePublicKey
{
    internal const string Value = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0hvz07qdqts64EFp9rrM19HG4F7Hs0HZ9Q1711ylhahEFh9LkBPAhd2p1kRw2WRhMgy1MvtrVv4zZycBzXLrQg==";
}
