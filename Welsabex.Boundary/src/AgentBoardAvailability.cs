/*
 * Represents whether an agent board can be shown, as a closed set of five records: Loading,
 * Unavailable, UpdateRequired, NoAccess and Ready. Consumers branch through Match, which calls
 * exactly one of five delegates with the concrete case, so no casting is needed. Only Ready
 * carries board data and checks its inputs; the other four are positional records holding a
 * project id and display text.
 */
using System;

namespace Welsabex.Boundary
{
    /// <summary>
    /// 担当ボードの表示可否を、成功時の中身と失敗時の理由に分けて表す。
    /// </summary>
    public abstract record AgentBoardAvailability
    {
        /// <summary>
        /// 五つの表示可否を、状態ごとに漏れなく対応づける。
        /// </summary>
        /// <param name="ready">担当ボードを表示できる状態です。</param>
        /// <param name="noAccess">ボードDBを読めない状態です。</param>
        /// <param name="unavailable">ボード情報を安全に表示できない状態です。</param>
        /// <param name="updateRequired">アプリ更新が必要な状態です。</param>
        /// <param name="loading">読み込み中の状態です。</param>
        /// <returns>現在の状態に対応する関数が返した値です。</returns>
        public abstract T Match<T>(
            Func<Loading, T> loading,
            Func<Unavailable, T> unavailable,
            Func<UpdateRequired, T> updateRequired,
            Func<NoAccess, T> noAccess,
            Func<Ready, T> ready);

        /// <summary>
        /// Private so that only the nested records can derive, which keeps the five cases handled
        /// by Match the only ones.
        /// </summary>
        private AgentBoardAvailability()
        { }

        /// <summary>
        /// 準備中の表示可否です。
        /// </summary>
        /// <param name="ProjectId">準備中の対象プロジェクト識別子です</param>
        /// <param name="Spoken">読み上げ用の文です</param>
        public sealed record Loading(string ProjectId, string Spoken) : AgentBoardAvailability
        {
            /// <summary>
            /// Delegates are positional in the order loading, unavailable, updateRequired,
            /// noAccess, ready, which differs from the XML doc order above.
            /// </summary>
            public override T Match<T>(
                Func<Loading, T> loading,
                Func<Unavailable, T> unavailable,
                Func<UpdateRequired, T> updateRequired,
                Func<NoAccess, T> noAccess,
                Func<Ready, T> ready)
            {
                // Only the loading delegate runs, receiving this instance; the other four are
                // never invoked, but a null loading delegate throws NullReferenceException.
                return loading(this);
            }
        }

        /// <summary>
        /// ボード情報を安全に表示できない状態です。
        /// </summary>
        /// <param name="ProjectId">利用不能な対象プロジェクト識別子です</param>
        /// <param name="Title">画面に見せる短い説明です</param>
        /// <param name="Detail">画面下段に見せる短い説明です</param>
        public sealed record Unavailable(string ProjectId, string Title, string Detail) : AgentBoardAvailability
        {
            public override T Match<T>(
                Func<Loading, T> loading,
                Func<Unavailable, T> unavailable,
                Func<UpdateRequired, T> updateRequired,
                Func<NoAccess, T> noAccess,
                Func<Ready, T> ready)
            {
                // Only the unavailable delegate runs, with this instance carrying ProjectId, Title
                // and Detail.
                return unavailable(this);
            }
        }

        /// <summary>
        /// アプリ更新が必要な状態です。
        /// </summary>
        /// <param name="ProjectId">更新が必要な対象プロジェクト識別子です</param>
        /// <param name="Title">画面に見せる短い説明です</param>
        /// <param name="Detail">画面下段に見せる短い説明です</param>
        public sealed record UpdateRequired(string ProjectId, string Title, string Detail) : AgentBoardAvailability
        {
            public override T Match<T>(
                Func<Loading, T> loading,
                Func<Unavailable, T> unavailable,
                Func<UpdateRequired, T> updateRequired,
                Func<NoAccess, T> noAccess,
                Func<Ready, T> ready)
            {
                // Only the updateRequired delegate runs; the others are ignored.
                return updateRequired(this);
            }
        }

        /// <summary>
        /// ボードDBを読み取るための権限がない状態です。
        /// </summary>
        /// <param name="ProjectId">権限を確認した対象プロジェクト識別子です</param>
        /// <param name="Title">画面に見せる短い説明です</param>
        /// <param name="Detail">次に触る場所を示す短い説明です</param>
        public sealed record NoAccess(string ProjectId, string Title, string Detail) : AgentBoardAvailability
        {
            public override T Match<T>(
                Func<Loading, T> loading,
                Func<Unavailable, T> unavailable,
                Func<UpdateRequired, T> updateRequired,
                Func<NoAccess, T> noAccess,
                Func<Ready, T> ready)
            {
                // Only the noAccess delegate runs, receiving this instance whose Detail points to
                // where to go next.
                return noAccess(this);
            }
        }

        /// <summary>
        /// project_id で確定した担当ボードを表示できる状態です。
        /// </summary>
        /// <param name="projectId">確定済みの対象プロジェクト識別子です</param>
        /// <param name="refreshAfter">このボードを使える参考期限です。</param>
        /// <param name="board">担当一覧とコメント板を日本語化する前の安定データです</param>
        public sealed record Ready : AgentBoardAvailability
        {
            /// <summary>
            /// Record equality compares these fields, so two Ready values are equal only when
            /// project id, refresh time and board all compare equal.
            /// </summary>
            private readonly string _ProjectId;
            /// <summary>
            /// Nullable; the constructor accepts null here without a check.
            /// </summary>
            private readonly DateTimeOffset? _RefreshAfter;
            /// <summary>
            /// Never null once constructed, because the constructor rejects a null board.
            /// </summary>
            private readonly AgentReadyBoard _Board;

            /// <summary>
            /// 型で確定した値だけから担当ボードの成功状態を作ります。
            /// </summary>
            public Ready(string projectId, DateTimeOffset? refreshAfter, AgentReadyBoard board)
            {
                // A null project id throws ArgumentNullException before any field is assigned.
                ArgumentNullException.ThrowIfNull(projectId);
                // Checked after projectId, so when both are null the exception names projectId.
                ArgumentNullException.ThrowIfNull(board);
                _ProjectId = projectId;
                _RefreshAfter = refreshAfter;
                _Board = board;
            }

            /// <summary>
            /// Get-only with no init accessor, so a with expression cannot replace these values and
            /// every copy keeps the constructor's null guarantees.
            /// </summary>
            public string ProjectId => _ProjectId;

            public DateTimeOffset? RefreshAfter => _RefreshAfter;

            public AgentReadyBoard Board => _Board;

            public override T Match<T>(
                Func<Loading, T> loading,
                Func<Unavailable, T> unavailable,
                Func<UpdateRequired, T> updateRequired,
                Func<NoAccess, T> noAccess,
                Func<Ready, T> ready)
            {
                // Only the ready delegate runs, giving the caller typed access to ProjectId,
                // RefreshAfter and Board.
                return ready(this);
            }
        }
    }
}
