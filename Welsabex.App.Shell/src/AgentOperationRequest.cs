/*
 * Models four kinds of request about an agent's task, each a nested sealed record that picks its
 * own branch in Match. Answers uses that dispatch to test whether a request matches an offer made
 * for a given task.
 */
using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell
{
    public abstract record AgentOperationRequest
    {
        public string TaskId { get; }

        public sealed record Stop(string Id, string AttemptId) : AgentOperationRequest(Id)
        {
            public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<Enroll, T> enroll, Func<Release, T> release) => stop(this);
        }

        public sealed record Reopen(string Id, string Note) : AgentOperationRequest(Id)
        {
            public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<Enroll, T> enroll, Func<Release, T> release) => reopen(this);
        }

        public sealed record Release(string Id, AgentReleaseAnswer Answer, HeadsUpDropRequest Shown) : AgentOperationRequest(Id)
        {
            public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<Enroll, T> enroll, Func<Release, T> release) => release(this);
        }

        public sealed record Enroll(string Id, AgentHandOver HandOver, SprintFilter ShownUnder) : AgentOperationRequest(Id)
        {
            public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<Enroll, T> enroll, Func<Release, T> release) => enroll(this);
        }

        /// <summary>
        /// Private, so only the nested records can derive, keeping Match's four delegates
        /// exhaustive.
        /// </summary>
        AgentOperationRequest(string taskId)
        {
            TaskId = taskId;
        }

        public bool Answers(string taskId, AgentOperationOffer offer)
        {
            // A null offer throws even when the task id would not match.
            ArgumentNullException.ThrowIfNull(offer);
            // Task ids compare ordinally. Kinds must agree: a stop needs the offered attempt id
            // equal ignoring case, so Stop("t1","A7") answers a stop offer for "t1" with attempt
            // "a7". Any reopen offer answers a reopen. An enroll needs the same hand-over kind. A
            // release needs an equal answer and DropRequestShown.Same on both shown requests.
            return TaskId == taskId && Match(stop: stop => offer.Match(stop: offered => string.Equals(offered.Action.AttemptId, stop.AttemptId, StringComparison.OrdinalIgnoreCase), reopen: _ => false, handOver: _ => false, release: _ => false), reopen: _ => offer.Match(stop: _ => false, reopen: _ => true, handOver: _ => false, release: _ => false), enroll: enroll => offer.Match(stop: _ => false, reopen: _ => false, handOver: offered => offered.Kind == enroll.HandOver, release: _ => false), release: release => offer.Match(stop: _ => false, reopen: _ => false, handOver: _ => false, release: offered => offered.Answer == release.Answer && DropRequestShown.Same(release.Shown, offered.Shown)));
        }

        public abstract T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<Enroll, T> enroll, Func<Release, T> release);
    }
}
