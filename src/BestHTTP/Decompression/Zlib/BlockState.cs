/*
 * Block states start with NeedMore at zero, and each later member is one higher in declaration
 * order.
 */
namespace BestHTTP.Decompression.Zlib
{
    internal enum BlockState
    {
        NeedMore = 0,
        BlockDone,
        FinishStarted, 
        FinishDone
    }
}
