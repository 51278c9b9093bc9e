/*
 * The timing constants that the trial, the licence client and the virtual pad read.
 */
using System;

namespace QuateFen;

public static class Tuning
{
    public static class Trial
    {
        public static readonly TimeSpan Length = TimeSpan.FromDays(7);
    }

    public static class License
    {
        public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(15);
        /// A cached validation younger than this is trusted without a network call.
        public static readonly TimeSpan FreshFor = TimeSpan.FromHours(24);
        /// How long a once-valid licence keeps working while the server can't be reached.
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
        public static readonly TimeSpan PeriodicCheck = TimeSpan.FromHours(6);
    }

    public static class ViGEm
    {
        public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
    }
}
