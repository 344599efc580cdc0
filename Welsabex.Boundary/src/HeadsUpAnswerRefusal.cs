/*
 * Models a refusal as a closed union of three cases: not offered, a server refusal with an
 * optional code, and an unreadable payload. The union is serialized through the converter named in
 * the attribute.
 */
namespace Welsabex.Boundary
{
    [global::System.Text.Json.Serialization.JsonConverterAttribute(typeof(global::Welsabex.Boundary.HeadsUpAnswerRefusalConverter))]
    public abstract record HeadsUpAnswerRefusal
    {
        /// <summary>
        /// Being private, the constructor lets only the nested records derive, so Match covers
        /// every case a caller can meet.
        /// </summary>
        private HeadsUpAnswerRefusal()
        {
        }

        public sealed record NotOffered : global::Welsabex.Boundary.HeadsUpAnswerRefusal
        {
            /// <summary>
            /// Shared instance that the converter returns for an empty notOffered object.
            /// </summary>
            public static global::Welsabex.Boundary.HeadsUpAnswerRefusal.NotOffered Instance { get; } = new();

            public override T Match<T>(global::System.Func<T> notOffered, global::System.Func<string?, T> server, global::System.Func<string, T> unreadable)
                => notOffered();
        }

        public sealed record Server(string? Code) : global::Welsabex.Boundary.HeadsUpAnswerRefusal
        {
            public override T Match<T>(global::System.Func<T> notOffered, global::System.Func<string?, T> server, global::System.Func<string, T> unreadable)
                => server(Code);
        }

        public sealed record Unreadable(string Detail) : global::Welsabex.Boundary.HeadsUpAnswerRefusal
        {
            public override T Match<T>(global::System.Func<T> notOffered, global::System.Func<string?, T> server, global::System.Func<string, T> unreadable)
                => unreadable(Detail);
        }

        /// <summary>
        /// Each case overrides this to call only its own delegate, passing its payload.
        /// </summary>
        public abstract T Match<T>(global::System.Func<T> notOffered, global::System.Func<string?, T> server, global::System.Func<string, T> unreadable);
    }
}
