/*
 * Runs one guided tour at a time by holding a tour and a step index, where a null tour with index
 * -1 means idle. A tour starts only if the session allows the tour's module and action, and a
 * refused start also stops any tour already running. The UI moves forward with Complete when the
 * user's action matches the current step, or with Next when the step allows it. Moving past the
 * last step stops the tour, and every state change raises Changed.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// Walks a pathway. A UI owns this for its window's lifetime, reports what the user did, and listens to
    /// <see cref="Changed"/>.
    /// </summary>
    public sealed class CoachRunner
    {
        private readonly TourResolver _tours;
        private readonly IExecutionContext _session;
        /// <summary>
        /// Stop and StartTour always set this together with Tour, which keeps -1 paired with a null
        /// tour.
        /// </summary>
        private int _index = -1;

        public CoachRunner(TourResolver tours, IExecutionContext session) => (_tours, _session) = (tours, session);

        public CoachTour? Tour { get; private set; }

        public CoachStep? Current
        {
            // An index outside the step list yields null. A tour with no steps therefore leaves
            // Running false even though Tour is set.
            get { return Tour is null || _index < 0 || _index >= Tour.Steps.Count ? null : Tour.Steps[_index]; }
        }

        /// <summary>
        /// The number is 1-based for display and shows 0 while idle.
        /// </summary>
        public int StepNumber => _index + 1;
        public int StepCount => Tour?.Steps.Count ?? 0;
        public bool Running => Current is not null;

        /// <summary>Raised whenever the tour or its current step changes.</summary>
        public event Action? Changed;

        /// <summary>Fails when the pathway is unknown, or when the person may not perform it.</summary>
        public Result Start(string tourId)
        {
            var tour = _tours.Resolve(tourId);
            if (tour is null) return Result.Fail("Coach_NoSuchTour");

            return StartTour(tour);
        }

        /// <summary>Starts the Stock Update pathway for the given plan.</summary>
        public Result StartStock(StockUpdateGuidePlan plan) => StartTour(_tours.StockUpdate(plan));

        private Result StartTour(CoachTour tour)
        {
            // A refusal calls Stop, so a different tour that was running ends as well.
            if (!_session.Can(tour.ModuleKey, tour.RequiredAction))
            {
                Stop();
                return Result.Fail("Coach_NotPermitted");
            }

            Tour = tour;
            // Starting always replaces any current tour and begins at the first step.
            _index = 0;
            Changed?.Invoke();
            return Result.Ok();
        }

        /// <summary>
        /// The UI tells the runner what the user just did; the runner decides whether that was the
        /// step. Anything else is ignored, and the caller is expected to refuse it rather than act on it.
        /// </summary>
        public bool Complete(CoachSurface surface, string target)
        {
            var step = Current;
            if (step is null) return false;
            // The surface must match exactly, while the target is compared ordinally and ignores
            // case.
            if (step.Surface != surface || !string.Equals(step.Target, target, StringComparison.OrdinalIgnoreCase))
                return false;

            Advance();
            return true;
        }

        public void Advance()
        {
            if (Tour is null) return;
            // On the last step the tour stops instead of moving on. With three steps at index 2,
            // Advance calls Stop, and Changed fires once from there.
            if (_index >= Tour.Steps.Count - 1) { Stop(); return; }
            _index++;
            Changed?.Invoke();
        }

        public bool Back()
        {
            // The index cannot go before the first step: at index 0, or with no tour, the call
            // returns false and raises nothing.
            if (Tour is null || _index <= 0) return false;
            _index--;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The guide's own continue, for a step that allows it. Refused by the step itself, so a step that
        /// does not allow it can never be waved past without being done.
        /// </summary>
        public bool Next()
        {
            var step = Current;
            // When the current step does not allow it, nothing advances, whatever the UI does.
            if (step is null || !step.AllowNext) return false;
            Advance();
            return true;
        }

        public void Stop()
        {
            // An already idle runner returns early, so repeated Stop calls raise Changed only
            // once.
            if (Tour is null && _index < 0) return;
            Tour = null;
            _index = -1;
            Changed?.Invoke();
        }
    }
}
