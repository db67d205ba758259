/*
 * Holds the publisher key as a compile-time constant string for other code to read.
 */
namespace Keyport
{
    static class PublisherKey
    {
        public const string Value = "";
    }
}
