/*
 * Saves two mails, logs one into the mailbox, and checks that the log's TargetMail reloads every
 * field and that a TurnBackList's MailList survives a reload.
 */
using System;
using System.Linq;
using CALLANO.Data.MailCore;
using CALLANO.DBStructure;
using Xunit;

namespace CALLANO.Tests.Data
{
    // Mail through MailLog and TurnBackList in the community database.
    public class MailTests
    {
        [Fact]
        public void LogAndTurnBackList()
        {
            IDBExe exe = Db.Community();
            Mail late = new Mail(exe) { MailSource = 27, MailType = 2, MailNote = "掛號", ReceiverApartmentGUID = Db.New(), DeadLine = DateTime.Today.AddDays(7) };
            late.AddToDB();
            Mail early = new Mail(exe) { MailSource = 27, MailState = MailState.WaitToTurnBack, DeadLine = DateTime.Today.AddDays(1) };
            early.AddToDB();
            new MailLog(exe) { TargetMail = late, Event = MailLogEvent.IntoMailbox }.AddToDB();

            Mail loaded = MailLog.GetAllMailLogByMail(late, exe).Single().TargetMail;
            // MailState reads InMailbox although none was set, so logging IntoMailbox moved the
            // mail's state.
            Assert.Equal(new object[] { 27, 2, "掛號", MailState.InMailbox, late.ReceiverApartmentGUID, DateTime.Today.AddDays(7) },
                new object[] { loaded.MailSource, loaded.MailType, loaded.MailNote, loaded.MailState, loaded.ReceiverApartmentGUID, loaded.DeadLine });

            TurnBackList list = new TurnBackList(27, exe);
            list.AddToDB();
            list.MailList = new[] { late, early };
            // After the reload early comes before late, against the assigned order, which matches
            // their ascending DeadLine (1 day against 7).
            Assert.Equal(new[] { early.MailGUID, late.MailGUID }, new TurnBackList(list.TurnBackListGUID, exe).MailList.Select(m => m.MailGUID));
        }
    }
}
