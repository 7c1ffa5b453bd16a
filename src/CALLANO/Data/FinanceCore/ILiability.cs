/*
 * Declares the members that every liability record shares: its guid, title, date range, creation
 * time and creator, plus AddToDB, which persists the record through a DbSession.
 */
using System;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    /// <summary>
    /// 帳款(應收、應付、票據、在途存款、轉帳)共同的成員
    /// </summary>
    public interface ILiability
    {
        string LiabilityGUID { get; }

        string Title { get; }

        DateTime DateBegin { get; }

        DateTime DateEnd { get; }

        DateTime CreateTime { get; }

        string CreatorGuid { get; }

        void AddToDB(DbSession dbSession);
    }
}
