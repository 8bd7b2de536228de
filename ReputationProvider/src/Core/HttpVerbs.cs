/*
 * DataFetcherBase sends Get as GET and treats every other value as POST.
 */
namespace ReputationProvider.Core
{
    public enum HttpVerbs
    {
        Delete, Get, Head, Options, Patch, Post, Put
    }
}
