/*
 * Holds a table of clock settings, where each row carries an intRuleMapsID, a varRuleValue and
 * optionally an intBelongsToID, and turns selected rows into typed values. The constructor adds a
 * RuleMapName column to the table it receives, filled from the static id-to-name map or, for
 * unknown ids, from the id text itself. Each property passes a fixed id and a conversion kind to
 * GetRuleMapValue, and both overloads funnel into GetRuleMapValueInternal. That method filters the
 * table, takes the first matching row, strips quotes from the value and converts it. When no row
 * matches it returns null, which the non-nullable value-type casts in the properties then fail to
 * unbox.
 */
using System;
using System.Data;

namespace ObraTra.Colorado
{
    /// <summary>
    /// Wraps the table it is given without copying it, so the RuleMapName column added here also
    /// appears on the caller's DataTable.
    /// </summary>
    public class ColoradoSystemInformation
    {
        /// <summary>
        /// Picks the conversion GetRuleMapValueInternal applies to the raw text; TimeSpan is
        /// handled there but no property shown here requests it.
        /// </summary>
        private enum ColoradoTypes
        {
            Integer,
            String,
            TimeSpan,
            DateTime,
            Decimal,
            Boolean
        }

        /// <summary>
        /// Shared by every lookup; all values are read from this table through DataView filters,
        /// never cached.
        /// </summary>
        private DataTable dtSystemTable = null;

        /// <summary>
        /// Columns.Add throws DuplicateNameException if the table already has a RuleMapName column,
        /// so the same table cannot be wrapped twice. A row whose intRuleMapsID Convert.ToInt32
        /// cannot convert, such as DBNull, throws and stops construction.
        /// </summary>
        internal ColoradoSystemInformation(DataTable rawSystemTable)
        {
            dtSystemTable = rawSystemTable;
            // Built fresh for each instance; the constructor only reads it.
            System.Collections.Hashtable hashRuleMapTable = GetRuleMapHashTable();

            // The column must exist before the loop writes to it, or the row indexer throws.
            DataColumn newColumn = new DataColumn("RuleMapName", typeof(string));
            dtSystemTable.Columns.Add(newColumn);

            for (int i = 0; i < dtSystemTable.Rows.Count; i++)
            {
                string ruleMapName;
                // The id is converted to int before lookup because the Hashtable keys are boxed
                // ints and a boxed long or short would not match them. For example, id 57 gives
                // "RM_ADD_BADGES", while id 194, which has no entry, falls to the else branch and
                // stores "194".
                if (hashRuleMapTable.Contains(Convert.ToInt32(dtSystemTable.Rows[i]["intRuleMapsID"]))) ruleMapName = (string)hashRuleMapTable[Convert.ToInt32(dtSystemTable.Rows[i]["intRuleMapsID"])];
                else ruleMapName = dtSystemTable.Rows[i]["intRuleMapsID"].ToString();
                dtSystemTable.Rows[i]["RuleMapName"] = ruleMapName;
            }
        }

        /// <summary>
        /// Keys are int rule ids and values are names; the ids are not contiguous (194 is skipped,
        /// for instance). Hashtable.Add throws ArgumentException on a repeated key, so adding an id
        /// that is already present makes every call fail.
        /// </summary>
        internal static System.Collections.Hashtable GetRuleMapHashTable()
        {
            System.Collections.Hashtable hashRuleMapTable = new System.Collections.Hashtable();
            hashRuleMapTable.Add(57, "RM_ADD_BADGES");
            hashRuleMapTable.Add(52, "RM_ALERT_EMAILER_FREQUENCY");
            hashRuleMapTable.Add(54, "RM_ALERT_IGNORE_CLEANER_FREQUENCY");
            hashRuleMapTable.Add(51, "RM_ALERT_RAISER_FREQUENCY");
            hashRuleMapTable.Add(2, "RM_AUTOMATIC_PUNCH_THREASHOLD");
            hashRuleMapTable.Add(155, "RM_CLOCK_NUMBER");
            hashRuleMapTable.Add(32, "RM_CONSEC_OT_APR_THRES");
            hashRuleMapTable.Add(5, "RM_CONSECUTIVE_DAY_TRIGGER");
            hashRuleMapTable.Add(25, "RM_CONSECUTIVE_HI_TRIGGER");
            hashRuleMapTable.Add(24, "RM_CONSECUTIVE_LO_TRIGGER");
            hashRuleMapTable.Add(83, "RM_DAILY_ALERT_TIME");
            hashRuleMapTable.Add(159, "RM_DAILY_STANDARD_HOURS_TOTAL");
            hashRuleMapTable.Add(120, "RM_DATA_FIELD_ACTIVE");
            hashRuleMapTable.Add(119, "RM_DATA_FIELD_FORMAT");
            hashRuleMapTable.Add(118, "RM_DATA_FIELDS_ON_OUT");
            hashRuleMapTable.Add(30, "RM_DATE_FORMAT");
            hashRuleMapTable.Add(34, "RM_DAY_OT_APR_THRES");
            hashRuleMapTable.Add(22, "RM_DAY_OT_TRIGGER");
            hashRuleMapTable.Add(157, "RM_DAY_OT2_TRIGGER");
            hashRuleMapTable.Add(92, "RM_DAYLIGHT_SAVINGS");
            hashRuleMapTable.Add(3, "RM_DAYSTART_TIME");
            hashRuleMapTable.Add(47, "RM_DEALER_MEMO");
            hashRuleMapTable.Add(154, "RM_DLS_STATE");
            hashRuleMapTable.Add(166, "RM_DNS_ADDRESS");
            hashRuleMapTable.Add(58, "RM_EMAIL_ALERTS");
            hashRuleMapTable.Add(35, "RM_EMPLOYEE_ID_LENGTH");
            hashRuleMapTable.Add(42, "RM_FLAG_EDITS");
            hashRuleMapTable.Add(165, "RM_GATEWAY");
            hashRuleMapTable.Add(82, "RM_HOME_REFRESH_FREQ");
            hashRuleMapTable.Add(70, "RM_IP_ADDRESS");
            hashRuleMapTable.Add(90, "RM_KEYPAD_LOCKED");
            hashRuleMapTable.Add(38, "RM_LAST_START");
            hashRuleMapTable.Add(134, "RM_LINEBREAK_ALERTS");
            hashRuleMapTable.Add(131, "RM_LINEBREAK_DEPARTMENT");
            hashRuleMapTable.Add(133, "RM_LINEBREAK_DEVICE");
            hashRuleMapTable.Add(130, "RM_LINEBREAK_EMPLOYEE");
            hashRuleMapTable.Add(132, "RM_LINEBREAK_PAY");
            hashRuleMapTable.Add(136, "RM_LINEBREAK_PUNCH");
            hashRuleMapTable.Add(135, "RM_LINEBREAK_USER");
            hashRuleMapTable.Add(50, "RM_LOW_FLASH_ALERT_THREASHOLD");
            hashRuleMapTable.Add(137, "RM_LUNCH_ASSN");
            hashRuleMapTable.Add(10, "RM_LUNCH_AT");
            hashRuleMapTable.Add(9, "RM_LUNCH_ENABLED");
            hashRuleMapTable.Add(11, "RM_LUNCH_LENGTH");
            hashRuleMapTable.Add(8, "RM_MAX_HOURS");
            hashRuleMapTable.Add(124, "RM_MEMORY_CHECK_FREQ");
            hashRuleMapTable.Add(91, "RM_MINUTES_FORMAT");
            hashRuleMapTable.Add(37, "RM_NEXT_START");
            hashRuleMapTable.Add(151, "RM_NO_USER_FIELDS");
            hashRuleMapTable.Add(150, "RM_NOTEZONE_ASSN");
            hashRuleMapTable.Add(88, "RM_NOTEZONE_IN_END_ELEMENT");
            hashRuleMapTable.Add(26, "RM_NOTEZONE_IN_FLAG");
            hashRuleMapTable.Add(18, "RM_NOTEZONE_IN_START_ELEMENT");
            hashRuleMapTable.Add(89, "RM_NOTEZONE_OUT_END_ELEMENT");
            hashRuleMapTable.Add(27, "RM_NOTEZONE_OUT_FLAG");
            hashRuleMapTable.Add(19, "RM_NOTEZONE_OUT_START_ELEMENT");
            hashRuleMapTable.Add(20, "RM_OT1_MULTIPLIER");
            hashRuleMapTable.Add(21, "RM_OT2_MULTIPLIER");
            hashRuleMapTable.Add(36, "RM_PAY_START");
            hashRuleMapTable.Add(39, "RM_PAY_TYPE");
            hashRuleMapTable.Add(129, "RM_PAYROLL_CHECK_FREQUENCY");
            hashRuleMapTable.Add(46, "RM_PUNCH_MODE");
            hashRuleMapTable.Add(126, "RM_RECALC_ALL");
            hashRuleMapTable.Add(122, "RM_REJECT_LIKE_PUNCHES_IN");
            hashRuleMapTable.Add(86, "RM_REVISION_IN_END_ELEMENT");
            hashRuleMapTable.Add(16, "RM_REVISION_IN_START_ELEMENT");
            hashRuleMapTable.Add(87, "RM_REVISION_OUT_END_ELEMENT");
            hashRuleMapTable.Add(17, "RM_REVISION_OUT_START_ELEMENT");
            hashRuleMapTable.Add(149, "RM_REVZONE_ASSN");
            hashRuleMapTable.Add(13, "RM_ROUND_IN_NEWTIME");
            hashRuleMapTable.Add(12, "RM_ROUND_IN_SETPOINT");
            hashRuleMapTable.Add(15, "RM_ROUND_OUT_NEWTIME");
            hashRuleMapTable.Add(14, "RM_ROUND_OUT_SETPOINT");
            hashRuleMapTable.Add(49, "RM_ROUNDING_TYPE");
            hashRuleMapTable.Add(152, "RM_RTC_DRIFT");
            hashRuleMapTable.Add(161, "RM_RUNNING_CONSECUTIVE_DAY_COUNT");
            hashRuleMapTable.Add(121, "RM_SCHEMA_VERSION");
            hashRuleMapTable.Add(43, "RM_SCREEN_SCROLL_1");
            hashRuleMapTable.Add(44, "RM_SCREEN_SCROLL_2");
            hashRuleMapTable.Add(45, "RM_SCREEN_SCROLL_3");
            hashRuleMapTable.Add(40, "RM_SEMI_MONTHLY_1");
            hashRuleMapTable.Add(41, "RM_SEMI_MONTHLY_2");
            hashRuleMapTable.Add(163, "RM_SERIAL_NUMBER");
            hashRuleMapTable.Add(55, "RM_SHOW_DEPARTMENTS");
            hashRuleMapTable.Add(56, "RM_SHOW_NOTES");
            hashRuleMapTable.Add(167, "RM_SMTP_ADDRESS");
            hashRuleMapTable.Add(162, "RM_SOFTWARE_VERSION");
            hashRuleMapTable.Add(164, "RM_SUBNET");
            hashRuleMapTable.Add(48, "RM_SUPERVISOR_MODE_CODE");
            hashRuleMapTable.Add(28, "RM_TIME_FORMAT");
            hashRuleMapTable.Add(125, "RM_TIME_NEEDS_SETTING");
            hashRuleMapTable.Add(69, "RM_TIME_SEPARATOR");
            hashRuleMapTable.Add(31, "RM_TIME_ZONE");
            hashRuleMapTable.Add(127, "RM_TIMEFRAME_ATTENDANCE");
            hashRuleMapTable.Add(128, "RM_TIMEFRAME_TIMECARD");
            hashRuleMapTable.Add(123, "RM_UPDATE_CHECK_FREQ");
            hashRuleMapTable.Add(53, "RM_UPTOTHEMINUTE_FREQUENCY");
            hashRuleMapTable.Add(156, "RM_USE_CONSEC_OT");
            hashRuleMapTable.Add(153, "RM_USE_SSL");
            hashRuleMapTable.Add(95, "RM_USER1");
            hashRuleMapTable.Add(105, "RM_USER1_TITLE");
            hashRuleMapTable.Add(94, "RM_USER10");
            hashRuleMapTable.Add(104, "RM_USER10_TITLE");
            hashRuleMapTable.Add(96, "RM_USER2");
            hashRuleMapTable.Add(106, "RM_USER2_TITLE");
            hashRuleMapTable.Add(97, "RM_USER3");
            hashRuleMapTable.Add(107, "RM_USER3_TITLE");
            hashRuleMapTable.Add(98, "RM_USER4");
            hashRuleMapTable.Add(108, "RM_USER4_TITLE");
            hashRuleMapTable.Add(99, "RM_USER5");
            hashRuleMapTable.Add(109, "RM_USER5_TITLE");
            hashRuleMapTable.Add(100, "RM_USER6");
            hashRuleMapTable.Add(110, "RM_USER6_TITLE");
            hashRuleMapTable.Add(101, "RM_USER7");
            hashRuleMapTable.Add(111, "RM_USER7_TITLE");
            hashRuleMapTable.Add(102, "RM_USER8");
            hashRuleMapTable.Add(112, "RM_USER8_TITLE");
            hashRuleMapTable.Add(103, "RM_USER9");
            hashRuleMapTable.Add(113, "RM_USER9_TITLE");
            hashRuleMapTable.Add(138, "RM_USERFIELD1_ASSN");
            hashRuleMapTable.Add(147, "RM_USERFIELD10_ASSN");
            hashRuleMapTable.Add(139, "RM_USERFIELD2_ASSN");
            hashRuleMapTable.Add(140, "RM_USERFIELD3_ASSN");
            hashRuleMapTable.Add(141, "RM_USERFIELD4_ASSN");
            hashRuleMapTable.Add(142, "RM_USERFIELD5_ASSN");
            hashRuleMapTable.Add(143, "RM_USERFIELD6_ASSN");
            hashRuleMapTable.Add(144, "RM_USERFIELD7_ASSN");
            hashRuleMapTable.Add(145, "RM_USERFIELD8_ASSN");
            hashRuleMapTable.Add(146, "RM_USERFIELD9_ASSN");
            hashRuleMapTable.Add(93, "RM_VACUUM_FREQUENCY");
            hashRuleMapTable.Add(1, "RM_WAGE");
            hashRuleMapTable.Add(148, "RM_WAGE_ASSN");
            hashRuleMapTable.Add(7, "RM_WARN_HI");
            hashRuleMapTable.Add(6, "RM_WARN_LOW");
            hashRuleMapTable.Add(33, "RM_WEEK_OT_APR_THRES");
            hashRuleMapTable.Add(23, "RM_WEEK_OT_TRIGGER");
            hashRuleMapTable.Add(158, "RM_WEEK_OT2_TRIGGER");
            hashRuleMapTable.Add(160, "RM_WEEKLY_STANDARD_HOURS_TOTAL");
            hashRuleMapTable.Add(4, "RM_WEEKSTART_DOW");
            hashRuleMapTable.Add(168, "RM_EMAIL_FROM_USER");
            hashRuleMapTable.Add(169, "RM_EMAIL_FROM_DOMAIN");
            hashRuleMapTable.Add(170, "RM_BATCH_EDITS");
            hashRuleMapTable.Add(171, "RM_USE_POPUPS");
            hashRuleMapTable.Add(172, "RM_MC_SYNC_TIME");
            hashRuleMapTable.Add(173, "RM_MC_ONLINE_DELAY");
            hashRuleMapTable.Add(174, "RM_MC_OFFLINE_DELAY");
            hashRuleMapTable.Add(175, "RM_SHOW_HOURS");
            hashRuleMapTable.Add(176, "RM_MC_PROCESS_PUNCHES_OFFLINE");
            hashRuleMapTable.Add(177, "RM_MC_SLAVE_REALTIME");
            hashRuleMapTable.Add(180, "RM_REPORT_SLEEPS");
            hashRuleMapTable.Add(178, "RM_WEBPUNCH_ENABLE");
            hashRuleMapTable.Add(179, "RM_WEBPUNCH_PASSWORD");
            hashRuleMapTable.Add(181, "RM_WEBPUNCH_GLOBAL_IPFILTER");
            hashRuleMapTable.Add(182, "RM_WEBPUNCH_IPFILTER");
            hashRuleMapTable.Add(183, "RM_WEBPUNCH_ALLOW_AND_FLAG");
            hashRuleMapTable.Add(184, "RM_WEBPUNCH_BYPASS_GLOBAL_IPFILTER");
            hashRuleMapTable.Add(185, "RM_BREAK_SUPPORT_ENABLE");
            hashRuleMapTable.Add(186, "RM_SECURE_PINS");
            hashRuleMapTable.Add(187, "RM_SMTP_USE_AUTH");
            hashRuleMapTable.Add(188, "RM_SMTP_AUTH_UN");
            hashRuleMapTable.Add(189, "RM_SMTP_AUTH_PW");
            hashRuleMapTable.Add(190, "RM_SMTP_USE_SSL");
            hashRuleMapTable.Add(191, "RM_SMTP_USE_STARTTLS");
            hashRuleMapTable.Add(192, "RMH_SMTP_BLANK");
            hashRuleMapTable.Add(193, "RMH_SMTP_HEADER");
            hashRuleMapTable.Add(195, "RM_USE_ACCRUAL");
            hashRuleMapTable.Add(196, "RM_USE_MULTIUSER");
            hashRuleMapTable.Add(197, "RM_USE_CUSTOMREPORT");
            hashRuleMapTable.Add(198, "RM_USE_BREAKSUPPORT");
            hashRuleMapTable.Add(199, "RM_WEBPUNCH_HEADER_EMPLOYEE");
            hashRuleMapTable.Add(200, "RM_WEBPUNCH_HEADER_GLOBAL");
            hashRuleMapTable.Add(201, "RM_MULTICLOCK_HEADER");
            hashRuleMapTable.Add(202, "RM_WEBPUNCH_HEADER_EMPLOYEE_BLANK");
            hashRuleMapTable.Add(203, "RM_WEBPUNCH_HEADER_GLOBAL_BLANK");
            hashRuleMapTable.Add(204, "RM_MULTICLOCK_HEADER_BLANK");
            return hashRuleMapTable;
        }

        /// <summary>
        /// Maps indexes 1 to 9 onto ids 95 to 103 and index 10 onto id 94, the ids the map names
        /// RM_USER1 to RM_USER9 and RM_USER10. Unlike the properties, it also filters by owner:
        /// index 10 for employee 7 filters "intRuleMapsID = 94 AND intBelongsToID = 7".
        /// </summary>
        public string GetEmployeeUserField(int userFieldIndex, int employeeID)
        {
            int ruleMapID = -1;
            switch (userFieldIndex)
            {
                case 1: ruleMapID = 95; break;
                case 2: ruleMapID = 96; break;
                case 3: ruleMapID = 97; break;
                case 4: ruleMapID = 98; break;
                case 5: ruleMapID = 99; break;
                case 6: ruleMapID = 100; break;
                case 7: ruleMapID = 101; break;
                case 8: ruleMapID = 102; break;
                case 9: ruleMapID = 103; break;
                case 10: ruleMapID = 94; break;
                default: throw new ArgumentException("ruleMapID must be a value between 1 and 10");
            }

            Object obj = GetRuleMapValue(ruleMapID, ColoradoTypes.String, employeeID);
            // A missing row gives null, which is turned into an exception here rather than
            // returned, so callers never get a null string.
            if (obj == null) throw new NullReferenceException("Employee User Field is NULL");
            else return obj.ToString();
        }

        /// <summary>
        /// The stored number is minutes added to the fixed base date in GetRuleMapValueInternal, so
        /// a raw "480" becomes 2007-01-01 08:00. A missing row makes the unboxing cast throw
        /// NullReferenceException.
        /// </summary>
        public DateTime DayStartTime
        {
            get
            {
                return (DateTime)GetRuleMapValue(3, ColoradoTypes.DateTime);
            }
        }

        /// <summary>
        /// Unboxing throws NullReferenceException when no row with id 121 exists.
        /// </summary>
        public int DatabaseSchemaVersion
        {
            get
            {
                return (int)GetRuleMapValue(121, ColoradoTypes.Integer);
            }
        }

        /// <summary>
        /// A reference-type cast, so a missing row returns null here instead of throwing.
        /// </summary>
        public string ClockSerialNumber
        {
            get
            {
                return (string)GetRuleMapValue(163, ColoradoTypes.String);
            }
        }

        /// <summary>
        /// Unboxing throws NullReferenceException when no row with id 162 exists.
        /// </summary>
        public int ClockSoftwareRevision
        {
            get
            {
                return (int)GetRuleMapValue(162, ColoradoTypes.Integer);
            }
        }

        /// <summary>
        /// Like DayStartTime, the date is the base date plus the stored minutes; a raw "20160" (14
        /// days) gives 2007-01-15 00:00.
        /// </summary>
        public DateTime PayStartCurrent
        {
            get
            {
                return (DateTime)GetRuleMapValue(36, ColoradoTypes.DateTime);
            }
        }

        /// <summary>
        /// Derived rather than read: one day before the next pay start, so a PayStartNext of
        /// 2007-01-15 gives 2007-01-14 00:00.
        /// </summary>
        public DateTime PayEndCurrent
        {
            get
            {
                return PayStartNext.AddDays(-1.0);
            }
        }

        public DateTime PayStartNext
        {
            get
            {
                return (DateTime)GetRuleMapValue(37, ColoradoTypes.DateTime);
            }
        }

        /// <summary>
        /// Read from id 38; a missing row makes the cast throw.
        /// </summary>
        public DateTime PayStartLast
        {
            get
            {
                return (DateTime)GetRuleMapValue(38, ColoradoTypes.DateTime);
            }
        }

        /// <summary>
        /// Derived from PayStartCurrent the same way PayEndCurrent is derived from PayStartNext.
        /// </summary>
        public DateTime PayEndLast
        {
            get
            {
                return PayStartCurrent.AddDays(-1.0);
            }
        }

        /// <summary>
        /// Unboxing null to bool? gives null, which ?? turns into false; any nonzero stored value
        /// reads as true.
        /// </summary>
        public bool IsCustomizeInstalled
        {
            get
            {
                return (bool?)GetRuleMapValue(57, ColoradoTypes.Boolean) ?? false;    // an older clock has no row for it
            }
        }

        /// <summary>
        /// Reads id 198, the entry the map names RM_USE_BREAKSUPPORT, with the same missing-row
        /// default as IsCustomizeInstalled.
        /// </summary>
        public bool IsVersion2
        {
            get
            {
                return (bool?)GetRuleMapValue(198, ColoradoTypes.Boolean) ?? false;    // an older clock has no row for it
            }
        }

        public int ClockNumber
        {
            get
            {
                return (int)GetRuleMapValue(155, ColoradoTypes.Integer);
            }
        }

        /// <summary>
        /// The Decimal kind returns a boxed double, so only a double cast unboxes it; a stored
        /// "150" yields 1.5. Casting to decimal instead would throw InvalidCastException.
        /// </summary>
        public double OT1Multiplier
        {
            get
            {
                return (double)GetRuleMapValue(20, ColoradoTypes.Decimal);
            }
        }

        public double OT2Multiplier
        {
            get
            {
                return (double)GetRuleMapValue(21, ColoradoTypes.Decimal);
            }
        }

        /// <summary>
        /// The stored integer is cast straight to DayOfWeek, where 0 is Sunday; the cast does not
        /// reject values outside 0 to 6.
        /// </summary>
        public DayOfWeek WeekStart
        {
            get
            {
                int dow = (int)GetRuleMapValue(4, ColoradoTypes.Integer);
                return (DayOfWeek)dow;
            }
        }

        /// <summary>
        /// Passes null so GetRuleMapValueInternal adds no intBelongsToID clause and matches rows of
        /// any owner.
        /// </summary>
        private object GetRuleMapValue(int ruleMapID, ColoradoTypes valueType)
        {
            return GetRuleMapValueInternal(ruleMapID, valueType, null);
        }

        /// <summary>
        /// Boxing the int makes the type check in GetRuleMapValueInternal pass, which adds the
        /// owner clause.
        /// </summary>
        private object GetRuleMapValue(int ruleMapID, ColoradoTypes valueType, int belongsToID)
        {
            return GetRuleMapValueInternal(ruleMapID, valueType, belongsToID);
        }

        /// <summary>
        /// Integer, TimeSpan, DateTime, Decimal and Boolean all go through Convert.ToInt32, so a
        /// non-numeric value throws FormatException for those kinds.
        /// </summary>
        private object GetRuleMapValueInternal(int ruleMapID, ColoradoTypes valueType, object belongsToID)
        {
            string filterString = "intRuleMapsID = " + ruleMapID.ToString();
            // Only a boxed int adds the owner clause; null or any other boxed type leaves the
            // filter on the rule id alone.
            if (belongsToID != null && belongsToID.GetType() == typeof(int))
            {
                filterString += " AND intBelongsToID = " + belongsToID.ToString();
            }

            // The sort string is empty, so with several matching rows the first in table order
            // wins. CurrentRows leaves deleted rows out.
            DataView objView = new DataView(dtSystemTable, filterString, String.Empty, DataViewRowState.CurrentRows);
            if (objView.Count > 0)
            {
                // A DBNull value becomes an empty string here, which makes every numeric
                // conversion below throw.
                string rawValue = objView[0]["varRuleValue"].ToString();
                // Removes double quotes from both ends only, so a raw "\"12\"" becomes "12" while
                // quotes inside the text remain.
                string parsedValue = rawValue.Trim(new char[] { '"' });

                switch (valueType)
                {
                    case ColoradoTypes.Integer:
                        return Convert.ToInt32(parsedValue);

                    case ColoradoTypes.String:
                        return parsedValue;

                    case ColoradoTypes.TimeSpan:
                        // The number is a count of minutes; 90 gives 01:30:00.
                        int timeSpanMinutes = Convert.ToInt32(parsedValue);
                        return TimeSpan.FromMinutes(timeSpanMinutes);

                    case ColoradoTypes.DateTime:
                        int dateTimeMinutes = Convert.ToInt32(parsedValue);
                        // A fixed base date plus the stored minutes; 1440 minutes lands on
                        // 2007-01-02 00:00.
                        return (new DateTime(2007, 1, 1, 0, 0, 0)).Add(TimeSpan.FromMinutes(dateTimeMinutes));

                    case ColoradoTypes.Decimal:
                        int percentMult = Convert.ToInt32(parsedValue);
                        // Dividing by 100.0 rather than 100 keeps the fraction, so "7" gives 0.07
                        // instead of 0.
                        return percentMult / 100.0;

                    case ColoradoTypes.Boolean:
                        int boolvalue = Convert.ToInt32(parsedValue);
                        // Only 0 is false; any other integer, negative ones included, is true.
                        if (boolvalue == 0) return false;
                        else return true;
                }
            }

            // Reached when no row matches and callers see null; a case missing from the switch
            // would also reach it.
            return null;
        }
    }
}
