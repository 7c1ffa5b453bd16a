/*
 * Presents a signed balance correction as a chargeable item. A positive amount is money still owed
 * (短收, to be paid); zero or a negative amount is a credit (溢收, to be offset), and the label and
 * method text switch on that sign. Every instance returns the same single static config and a
 * fixed GUID, has no charge relation or feature, and carries no tokens.
 */
using System;
using Sytetro.Database;

namespace CALLANO.Data.FinanceCore
{
    public class OverCharge : IChargeable
    {
        /// <summary>
        /// One config object shared by all instances and returned by GetChargeConfig.
        /// </summary>
        public static ChargeConfig OVERCHARGE_CONFIG = new ChargeConfig(LiabilityCategory.INCOME_OVERCHARGE,
            "", PriceType.SET, 0, 1, PriceType.NOTSET, 0, 1, 0, "123456789ABC", DateTime.MinValue, DateTime.MaxValue, null, null, "");

        private int _charge;

        public OverCharge(int charge)
        {
            this._charge = charge;
        }

        #region IChargeable
        public LiabilityCategory ChargeCategory { get { return LiabilityCategory.INCOME_OVERCHARGE; } }

        public string ChargeGUID { get { return "NGN"; } }

        public string SubjectTitle(DbSession dbSession, ChargeConfig config, DateTime time)
        {
            // Zero is not positive, so a zero amount is labelled as over-collected.
            if (_charge > 0) return "短收款項";
            else return "溢收款項";
        }

        public string ChargeTitle(ChargeConfig config) { if (_charge > 0) return "短收款項"; else return "溢收款項"; }

        public string ChargeFeature(ChargeConfig config) { return ""; }

        public ChargeRelation2 GetChargeRelation(DbSession dbSession, DateTime time) { return null; }

        public string GetChargeFeature(DbSession dbSession, DateTime time) { return null; }

        public ChargeConfig[] GetChargeConfig(DbSession dbSession, DateTime time) { return new ChargeConfig[] { OVERCHARGE_CONFIG }; }

        /// <summary>
        /// For credits the amount is negated for display, so -300 shows as 可折抵 300 元.
        /// </summary>
        public string ChargeMethod(ChargeConfig config) { if (_charge > 0) return string.Format("須補繳 {0:N0} 元", _charge); else return string.Format("可折抵 {0:N0} 元", -_charge); }

        /// <summary>
        /// Returns the signed amount unchanged; callers get a negative value for a credit.
        /// </summary>
        public int Charge(ChargeConfig config) { return _charge; }

        public int Token(ChargeConfig config) { return 0; }
        #endregion
    }
}
