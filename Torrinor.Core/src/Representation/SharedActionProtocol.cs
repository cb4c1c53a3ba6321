namespace Torrinor.Core.Representation
{
    /// <summary>
    /// Travels as int. Ready is the first member and therefore the default value.
    /// </summary>
    public enum SharedActionPhase
    {
        Ready,
        Preparing,
        Holding,
        Executing,
        Recovering,
        Interrupted
    }

    public struct SharedActionPacket
    {
        public int ProtocolVersion;
        public long ActorId;
        public uint ActorObjectId;
        public int ActionKind;
        public int ActionId;
        public int Sequence;
        public SharedActionPhase Phase;
        public long TargetOwnerId;
        public uint TargetObjectId;
        public float LifetimeSeconds;
    }

    public static class SharedActionProtocol
    {
        /// <summary>
        /// The lifecycle a sender walks. Ready may go straight to Holding because a grab can be
        /// seen without the attempt before it; every active phase but Recovering may be
        /// interrupted, and both Recovering and Interrupted return to Ready.
        /// </summary>
        public static bool CanTransition(SharedActionPhase current, SharedActionPhase next)
        {
            switch (current)
            {
                case SharedActionPhase.Ready:
                    return next == SharedActionPhase.Preparing || next == SharedActionPhase.Holding;
                case SharedActionPhase.Preparing:
                    return next == SharedActionPhase.Holding || next == SharedActionPhase.Interrupted;
                case SharedActionPhase.Holding:
                    return next == SharedActionPhase.Executing || next == SharedActionPhase.Interrupted;
                case SharedActionPhase.Executing:
                    return next == SharedActionPhase.Recovering || next == SharedActionPhase.Interrupted;
                case SharedActionPhase.Recovering:
                case SharedActionPhase.Interrupted:
                    return next == SharedActionPhase.Ready;
                default:
                    return false;
            }
        }
    }
}
