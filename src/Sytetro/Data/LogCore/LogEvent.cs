/*
 * Supplies fixed event names as read-only static properties, each returning a string literal that
 * equals its own property name.
 */
using System;

namespace Sytetro.Data.LogCore
{
    /// <summary>
    /// When these values are passed to Log as Event, the literal is the text stored in the row and
    /// compared with = or in by the queries. Changing a literal therefore leaves rows already
    /// written under the old text unmatched by new searches.
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// These are properties rather than const fields, so callers read the value from this class
        /// at run time instead of compiling a copy of it into their own code.
        /// </summary>
        public static String View { get { return "View"; } }
        public static String Edit { get { return "Edit"; } }
        public static String Submit { get { return "Submit"; } }
        public static String Assign { get { return "Assign"; } }
        public static String Processing { get { return "Processing"; } }
        public static String Processed { get { return "Processed"; } }
        public static String Share { get { return "Share"; } }
        public static String Take { get { return "Take"; } }
		public static String Login { get { return "Login"; } }
        public static String Logout { get { return "Logout"; } }
        public static String CenterExit { get { return "CenterExit"; } }
        public static String CenterRestart { get { return "CenterRestart"; } }
		public static String SystemRestart { get { return "SystemRestart"; } }
        public static String SystemPowerOff { get { return "SystemPowerOff"; } }
        public static String Add { get { return "Add"; } }
        public static String Delete { get { return "Delete"; } }
        public static String Reply { get { return "Reply"; } }
        public static String Sent { get { return "Sent"; } }
        public static String Rewrite { get { return "Rewrite"; } }
        public static String Turnback { get { return "Turnback"; } }
        public static String Click { get { return "Click"; } }
        public static String ReComment { get { return "ReComment"; } }
        public static String Search { get { return "Search"; } }
        public static String Invite { get { return "Invite"; } }
        public static String DeliveryBegin { get { return "DeliveryBegin"; } }
        public static String DeliveryEnd { get { return "DeliveryEnd"; } }
        public static String PrintWorkLog { get { return "PrintWorkLog"; } }
		public static String GasRegister { get { return "GasRegister"; } }
        public static String GasDeleteRecord { get { return "GasDeleteRecord"; } }
        /// <summary>
        /// The returned text matches the property name letter for letter, and queries must use this
        /// exact spelling to find these rows.
        /// </summary>
        public static String GusetRegister { get { return "GusetRegister"; } }
        public static String GusetUnregister { get { return "GusetUnregister"; } }
        public static String MonitoringEdit { get { return "MonitoringEdit"; } } 
		public static String MonitoringEvent { get { return "MonitoringEvent"; } }
		public static String DoorSecurityEdit { get { return "DoorSecurityEdit"; } }
        public static String PointTrade { get { return "PointTrade"; } }
        public static String ProtocolNotice { get { return "ProtocolNotice"; } }
        public static String UpdateReservation { get { return "UpdateReservation"; } }
        
 		//庶務-财产管理-动产管理
		public static String MovableExpenseUnNecessary { get { return "MovableExpenseUnNecessary"; } }
        /// <summary>
        /// These follow the same name-equals-value pattern as the entries above and belong under
        /// the heading comment before them.
        /// </summary>
        public static String MovableExpenseUpdate { get { return "MovableExpenseUpdate"; } }
        public static String GeneralMovableChange { get { return "GeneralMovableChange"; } }
		public static String GeneralMovableAdd { get { return "GeneralMovableAdd"; } }
    }
}
