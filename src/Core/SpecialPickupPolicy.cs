/*
 * Picks how a temporary or ethereal pickup uses the queue, then applies that choice after a
 * selection.
 */
namespace CommandQueueRemastered.Core
{
    public enum SpecialPickupBehavior { ManualMenu, UseQueueWithoutConsuming, UseQueueNormally }
    public static class SpecialPickupPolicy
    {
        /// <summary>
        /// A setting counts only when its flag is set; ManualMenu beats UseQueueWithoutConsuming,
        /// which beats UseQueueNormally. E.g. both flags set, temporary UseQueueWithoutConsuming
        /// and ethereal ManualMenu, gives ManualMenu.
        /// </summary>
        public static SpecialPickupBehavior Resolve(bool temporary, bool ethereal,
            SpecialPickupBehavior temporaryBehavior, SpecialPickupBehavior etherealBehavior)
        {
            if (!temporary && !ethereal) return SpecialPickupBehavior.UseQueueNormally;
            if ((temporary && temporaryBehavior == SpecialPickupBehavior.ManualMenu) ||
                (ethereal && etherealBehavior == SpecialPickupBehavior.ManualMenu))
                return SpecialPickupBehavior.ManualMenu;
            if ((temporary && temporaryBehavior == SpecialPickupBehavior.UseQueueWithoutConsuming) ||
                (ethereal && etherealBehavior == SpecialPickupBehavior.UseQueueWithoutConsuming))
                return SpecialPickupBehavior.UseQueueWithoutConsuming;
            return SpecialPickupBehavior.UseQueueNormally;
        }

        /// <summary>
        /// Only UseQueueNormally consumes through QueueState.Consume; the other behaviors leave
        /// rows and repeat progress untouched.
        /// </summary>
        public static void CompleteSelection(QueueState queue, int head, string tier, SpecialPickupBehavior behavior)
        {
            if (behavior == SpecialPickupBehavior.UseQueueNormally) queue.Consume(head, tier);
        }
    }
}
