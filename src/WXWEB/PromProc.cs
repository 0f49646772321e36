/*
 * Runs a prize-draw promotion against the CRMDB database through plain SQL built in
 * StringBuilders. Reading counters and writing them are kept apart. checkLimit only reads the
 * YFFSL counters of the promotion, the day, the member and the member's day, and the per-JC
 * counters, so it can refuse early. conformLimit raises those same counters inside a transaction,
 * and each raise is conditional, so two requests racing for the last unit cannot both get it.
 * WXPromProc chains lookup, checkLimit, CalcPrizeOfProm's stock-weighted draw and conformLimit,
 * then records the prize and credits coupons or points. GetPromPrizeItem lists a user's unexpired
 * prizes, and ProcPrize later turns unclaimed coupon items into coupon-account credits.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data.Common;
using System.Configuration;
using BravaLia.Pub;
using BravaLia.CrmWeb.Prom.WeXin;

namespace BravaLia.CrmWeb.Prom.WXWEB
{
	/// <summary>
	/// All members are static and the class keeps no mutable state of its own besides the read-once
	/// flag below; each public method opens its own CRMDB connection and closes it in a finally
	/// block.
	/// </summary>
	public class PromProc
	{

		/// <summary>
		/// Read once when the type is initialised; a missing key gives Convert.ToBoolean(null),
		/// which is false. It is passed to DbUtils.GetString and AddStrInputParameterAndValue
		/// whenever a name or text column is read or written.
		/// </summary>
		private static Boolean V_CrmDbCharSetIsNotChinese = Convert.ToBoolean(ConfigurationManager.AppSettings["CrmDbCharSetIsNotChinese"]);

		/// <summary>
		/// Doubles each single quote so the value can sit between the quotes of a SQL literal, for
		/// example O'x becomes O''x; null is returned as null.
		/// </summary>
		private static string EscapeSqlText(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Read-only quota check, run before any counter is raised. Limits are tested in a fixed
		/// order: whole promotion, today's schedule entry, per member, then per member per day, and
		/// the first one reached sets msg to that limit's note and returns false. On success
		/// wonPrizeList has gained one entry per JC row with its issued count. vaildNum is the
		/// member's remaining count for today, and it stays 0 when no daily per-member limit is
		/// set.
		/// </summary>
		private static bool checkLimit(out string msg,
			DbCommand cmd,
			string openId,
			DateTime serverTime,
			WXPromBill wxRulePromBill,
			List<WXPrize> wonPrizeList,
			out int vaildNum)
		{
			msg = string.Empty;
			StringBuilder tmpSql = new StringBuilder();
			DbDataReader dr = null;
			vaildNum = 0;
			Boolean ret;
			// A limit of zero or less switches this check off; when no counter row exists yet the
			// count stays 0.
			if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
			{
				Int32 promTotalAmont = 0;
				tmpSql.Length = 0;
				tmpSql.Append("select YFFSL from WX_LPFFZX where CXID = ")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				cmd.CommandText = tmpSql.ToString();
				dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					promTotalAmont = DbUtils.GetInt(dr, 0);
				}
				dr.Close();
				// Example: a limit of 500 with YFFSL at 500 refuses, while 499 passes, because the
				// test is limit <= count.
				if (wxRulePromBill.LimitNumberOfOnePromotion <= promTotalAmont)
				{
					msg = wxRulePromBill.NoteOfLimitOnePromotion;
					return false;
				}
			}
			// A null Items list skips the day check entirely, but conformLimit treats a null list
			// as a rule error, so such a bill passes here and fails later.
			if (wxRulePromBill.Items != null)
			{
				Int32 promDayLimit = 0;
				string promtodaynote = string.Empty;
				for (int i = 0; i < wxRulePromBill.Items.Count; i++)
				{
					// PromDate must render through ToString as the same eight-digit yyyyMMdd text
					// as the server date; the first match wins.
					if (wxRulePromBill.Items[i].PromDate.ToString().Equals(serverTime.Date.ToString("yyyyMMdd")))
					{
						promDayLimit = wxRulePromBill.Items[i].LimitNumber;
						promtodaynote = wxRulePromBill.Items[i].Note;
						break;
					}
				}
				// A schedule entry with a limit of 0, or no entry for today, falls to the else
				// branch and refuses.
				if (promDayLimit > 0)
				{
					Int32 promDayTotalAmont = 0;
					tmpSql.Length = 0;
					tmpSql.Append("select YFFSL from WX_LPFFZX_DAY where CXID = ")
						.Append(wxRulePromBill.PromId)
						.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
					tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
					cmd.CommandText = tmpSql.ToString();
					dr = cmd.ExecuteReader();
					if (dr.Read())
					{
						promDayTotalAmont = DbUtils.GetInt(dr, 0);
					}
					dr.Close();
					if (promDayLimit <= promDayTotalAmont)
					{
						msg = promtodaynote;
						return false;
					}
				}
				else
				{
					msg = "今日没有活动！";
					return false;
				}
			}
			// The openId is quoted as a string literal after escaping; the promotion and rule ids
			// are appended as bare numbers.
			if (wxRulePromBill.LimitNumberOfSingleMember > 0)
			{
				Int32 promMemberTotalAmont = 0;
				tmpSql.Length = 0;
				tmpSql.Append("select YFFSL from WX_LPFFZX_HY where CXID = ")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
				cmd.CommandText = tmpSql.ToString();
				dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					promMemberTotalAmont = DbUtils.GetInt(dr, 0);
				}
				dr.Close();
				if (wxRulePromBill.LimitNumberOfSingleMember <= promMemberTotalAmont)
				{
					msg = wxRulePromBill.NoteOfLimitSingleMember;
					return false;
				}
			}
			if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
			{
				Int32 promMemberDAYTotalAmont = 0;
				tmpSql.Length = 0;
				tmpSql.Append("select YFFSL from WX_LPFFZX_HY_DAY where CXID = ")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
				tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
				cmd.CommandText = tmpSql.ToString();
				dr = cmd.ExecuteReader();
				if (dr.Read())
				{
					promMemberDAYTotalAmont = DbUtils.GetInt(dr, 0);
				}
				dr.Close();
				// Computed before the refusal test, so a caller still sees the remainder (zero or
				// negative) on failure. Example: a daily limit of 3 with 1 already issued gives
				// vaildNum 2.
				vaildNum = wxRulePromBill.LimitNumberOfSingleMemberEveryDay - promMemberDAYTotalAmont;
				if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay <= promMemberDAYTotalAmont)
				{
					msg = wxRulePromBill.NoteOfLimitSingleMemberEveryDay;
					return false;
				}
			}
			// Rows are appended to the caller's list, so callers must pass an empty list;
			// WXPromProc clears it before each retry.
			tmpSql.Length = 0;
			tmpSql.Append("select JC,YFFSL from WX_LPFFZX_JC where CXID = ").Append(wxRulePromBill.PromId);
			tmpSql.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
			cmd.CommandText = tmpSql.ToString();
			dr = cmd.ExecuteReader();
			while (dr.Read())
			{
				WXPrize wonPrize = new WXPrize();
				wonPrizeList.Add(wonPrize);
				wonPrize.Inx = DbUtils.GetInt(dr, 0);
				wonPrize.WonNum = DbUtils.GetInt(dr, 1);
			}
			dr.Close();
			// ret ends true as soon as any gift group either has no JC row yet (never issued) or
			// has WonNum below LimitGiftGroupNumber. Example: groups 1 and 2 with limits 10 and 5
			// and counts 10 and 3 give true through group 2.
			ret = false;
			foreach (WXGiftGroup wxGiftGroup in wxRulePromBill.GiftGroups)
			{
				ret = true;
				for (int i = 0; i < wonPrizeList.Count; i++)
				{
					if (wonPrizeList[i].Inx == wxGiftGroup.Inx)
					{
						ret = false;
						if (wonPrizeList[i].WonNum >= wxGiftGroup.LimitGiftGroupNumber)
						{
							break;
						}
						else
						{
							ret = true;
							break;
						}
					}
				}
				if (ret)
				{
					break;
				}
			}
			// An empty GiftGroups list leaves ret false and is reported as sold out.
			if (!ret)
			{
				msg = "奖品已抢光，感谢您的参与！";
				return false;
			}
			// msg is still empty here, so this returns true.
			return msg.Length == 0;
		}

		/// <summary>
		/// Raises every active counter by one inside the caller's transaction, in the same order
		/// checkLimit reads them, and finally raises the drawn prize's JC counter. Any refusal
		/// returns false with msg set and leaves earlier increments to be rolled back by the
		/// caller.
		/// </summary>
		private static bool conformLimit(out string msg,
			DbCommand cmd,
			string openId,
			DateTime serverTime,
			WXPromBill wxRulePromBill,
			WXPrize prize)
		{
			msg = string.Empty;
			StringBuilder tmpSql = new StringBuilder();
			if (wxRulePromBill.LimitNumberOfOnePromotion > 0)
			{
				tmpSql.Length = 0;
				// Each counter follows the same three steps. First, an update that adds one only
				// while YFFSL + 1 stays within the limit. If that touches no row, a no-op update
				// checks whether the row exists: if it does, the limit is reached. Otherwise the
				// first unit is inserted with a count of 1. Example with limit 100: a count of 99
				// becomes 100, while a count of 100 makes the first update miss and the second
				// hit, so the call refuses.
				tmpSql.Append("update WX_LPFFZX set YFFSL = YFFSL + 1 where CXID=")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfOnePromotion);
				cmd.CommandText = tmpSql.ToString();
				if (cmd.ExecuteNonQuery() == 0)
				{
					tmpSql.Length = 0;
					tmpSql.Append("update WX_LPFFZX set YFFSL = YFFSL ")
						.Append(" where CXID=")
						.Append(wxRulePromBill.PromId)
						.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
					cmd.CommandText = tmpSql.ToString();
					if (cmd.ExecuteNonQuery() == 0)
					{
						tmpSql.Length = 0;
						tmpSql.Append("insert into WX_LPFFZX(CXID,GZID,YFFSL)");
						tmpSql.Append(" values(").Append(wxRulePromBill.PromId);
						tmpSql.Append(" ,").Append(wxRulePromBill.RuleId);
						tmpSql.Append(" ,1");
						tmpSql.Append(")");
						cmd.CommandText = tmpSql.ToString();
						cmd.ExecuteNonQuery();
					}
					else
					{
						msg = wxRulePromBill.NoteOfLimitOnePromotion;
						return false;
					}
				}
			}
			if (wxRulePromBill.Items != null)
			{
				Int32 promDayLimit = 0;
				string promtodaynote = string.Empty;
				for (int i = 0; i < wxRulePromBill.Items.Count; i++)
				{
					if (wxRulePromBill.Items[i].PromDate.ToString().Equals(serverTime.Date.ToString("yyyyMMdd")))
					{
						promDayLimit = wxRulePromBill.Items[i].LimitNumber;
						promtodaynote = wxRulePromBill.Items[i].Note;
						break;
					}
				}
				// Here a missing or zero day entry refuses before any day counter is touched; the
				// following promDayLimit > 0 test is then always true.
				if (promDayLimit <= 0)
				{
					msg = "今日没有活动哦！感谢您的参与！";
					return false;
				}
				if (promDayLimit > 0)
				{
					tmpSql.Length = 0;
					tmpSql.Append("update WX_LPFFZX_DAY set YFFSL = YFFSL + 1 where  CXID=")
						.Append(wxRulePromBill.PromId)
						.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
					tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
					tmpSql.Append(" and YFFSL + 1 <= ").Append(promDayLimit);
					cmd.CommandText = tmpSql.ToString();
					if (cmd.ExecuteNonQuery() == 0)
					{
						tmpSql.Length = 0;
						tmpSql.Append("update WX_LPFFZX_DAY set YFFSL = YFFSL ")
							.Append(" where  CXID=")
							.Append(wxRulePromBill.PromId)
							.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
						tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
						cmd.CommandText = tmpSql.ToString();
						if (cmd.ExecuteNonQuery() == 0)
						{
							tmpSql.Length = 0;
							tmpSql.Append("insert into WX_LPFFZX_DAY(CXID,GZID,RQ,YFFSL)");
							tmpSql.Append(" values(").Append(wxRulePromBill.PromId);
							tmpSql.Append(" ,").Append(wxRulePromBill.RuleId);
							tmpSql.Append(",").Append(serverTime.ToString("yyyyMMdd"));
							tmpSql.Append(" ,1");
							tmpSql.Append(")");
							cmd.CommandText = tmpSql.ToString();
							cmd.ExecuteNonQuery();
						}
						else
						{
							msg = promtodaynote;
							return false;
						}
					}
				}
			}
			else
			{
				msg = "规则错误！";
				return false;
			}
			// Same three steps per member, keyed additionally by the escaped OPENID.
			if (wxRulePromBill.LimitNumberOfSingleMember > 0)
			{
				tmpSql.Length = 0;
				tmpSql.Append("update WX_LPFFZX_HY set YFFSL = YFFSL + 1 where  CXID=")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
				tmpSql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfSingleMember);
				cmd.CommandText = tmpSql.ToString();
				if (cmd.ExecuteNonQuery() == 0)
				{
					tmpSql.Length = 0;
					tmpSql.Append("update WX_LPFFZX_HY set YFFSL = YFFSL ")
						.Append(" where  CXID=")
						.Append(wxRulePromBill.PromId)
						.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
					tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
					cmd.CommandText = tmpSql.ToString();
					if (cmd.ExecuteNonQuery() == 0)
					{
						tmpSql.Length = 0;
						tmpSql.Append("insert into WX_LPFFZX_HY(OPENID,CXID,GZID,YFFSL)");
						tmpSql.Append(" values('").Append(EscapeSqlText(openId));
						tmpSql.Append("',").Append(wxRulePromBill.PromId);
						tmpSql.Append(" ,").Append(wxRulePromBill.RuleId);
						tmpSql.Append(" ,1");
						tmpSql.Append(")");
						cmd.CommandText = tmpSql.ToString();
						cmd.ExecuteNonQuery();
					}
					else
					{
						msg = wxRulePromBill.NoteOfLimitSingleMember;
						return false;
					}
				}
			}
			// Same three steps per member and day, keyed by OPENID and the yyyyMMdd date.
			if (wxRulePromBill.LimitNumberOfSingleMemberEveryDay > 0)
			{
				tmpSql.Length = 0;
				tmpSql.Append("update WX_LPFFZX_HY_DAY set YFFSL = YFFSL + 1 where  CXID=")
					.Append(wxRulePromBill.PromId)
					.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
				tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
				tmpSql.Append(" and YFFSL + 1 <= ").Append(wxRulePromBill.LimitNumberOfSingleMemberEveryDay);
				cmd.CommandText = tmpSql.ToString();
				if (cmd.ExecuteNonQuery() == 0)
				{
					tmpSql.Length = 0;
					tmpSql.Append("update WX_LPFFZX_HY_DAY set YFFSL = YFFSL ")
						.Append(" where  CXID=")
						.Append(wxRulePromBill.PromId)
						.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
					tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
					tmpSql.Append(" and RQ = ").Append(serverTime.ToString("yyyyMMdd"));
					cmd.CommandText = tmpSql.ToString();
					if (cmd.ExecuteNonQuery() == 0)
					{
						tmpSql.Length = 0;
						tmpSql.Append("insert into WX_LPFFZX_HY_DAY(OPENID,CXID,GZID,RQ,YFFSL)");
						tmpSql.Append(" values('").Append(EscapeSqlText(openId));
						tmpSql.Append("',").Append(wxRulePromBill.PromId);
						tmpSql.Append(" ,").Append(wxRulePromBill.RuleId);
						tmpSql.Append(",").Append(serverTime.ToString("yyyyMMdd"));
						tmpSql.Append(" ,1");
						tmpSql.Append(")");
						cmd.CommandText = tmpSql.ToString();
						cmd.ExecuteNonQuery();
					}
					else
					{
						msg = wxRulePromBill.NoteOfLimitSingleMemberEveryDay;
						return false;
					}
				}
			}

			// The cap comes from prize.LimitGiftGroupNumber, which SetPrizeValues copied from the
			// drawn gift group, so the stock is enforced per JC value (prize.Inx).
			tmpSql.Length = 0;
			tmpSql.Append("update WX_LPFFZX_JC set YFFSL = YFFSL + 1 where CXID = ").Append(wxRulePromBill.PromId);
			tmpSql.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
			tmpSql.Append(" and JC = ").Append(prize.Inx);
			tmpSql.Append(" and YFFSL + 1 <= ").Append(prize.LimitGiftGroupNumber);
			cmd.CommandText = tmpSql.ToString();
			if (cmd.ExecuteNonQuery() == 0)
			{
				tmpSql.Length = 0;
				tmpSql.Append("update WX_LPFFZX_JC set YFFSL = YFFSL ")
							.Append(" where CXID = ").Append(wxRulePromBill.PromId);
				tmpSql.Append(" and GZID = ").Append(wxRulePromBill.RuleId);
				tmpSql.Append(" and JC = ").Append(prize.Inx);
				cmd.CommandText = tmpSql.ToString();
				if (cmd.ExecuteNonQuery() == 0)
				{
					tmpSql.Length = 0;
					tmpSql.Append("insert into WX_LPFFZX_JC(CXID,GZID,JC,YFFSL)");
					tmpSql.Append(" values(").Append(wxRulePromBill.PromId);
					tmpSql.Append(" ,").Append(wxRulePromBill.RuleId);
					tmpSql.Append(",").Append(prize.Inx);
					tmpSql.Append(",1");
					tmpSql.Append(")");
					cmd.CommandText = tmpSql.ToString();
					cmd.ExecuteNonQuery();
				}
				else
				{
					msg = "奖品已抢光，感谢您的参与！";
					return false;
				}
			}
			return msg.Length == 0;
		}

		/// <summary>
		/// Builds a WXPrize from one gift group and the bill: identity, note, validity date,
		/// limits, and a copy of every GiftGroupItems entry as a WXPrizeItem.
		/// </summary>
		private static WXPrize SetPrizeValues(WXPromBill wxRulePromBill, WXGiftGroup GiftGroup)
		{
			WXPrize wpr = new WXPrize();
			wpr.Inx = GiftGroup.Inx;
			wpr.GiftGroupId = GiftGroup.GiftGroupId;
			wpr.GiftGroupName = GiftGroup.GiftGoupName;
			wpr.prizeValidDate = wxRulePromBill.PrizeValidDate;
			// Picks a random ValList entry. Next(0) returns 0, so the index is harmless when the
			// list is empty, and Val is then left unset.
			int tmpIdx = new Random(Guid.NewGuid().GetHashCode()).Next(GiftGroup.ValList.Count);
			if (GiftGroup.ValList.Count > 0)
			{
				wpr.Val = GiftGroup.ValList[tmpIdx].Val;
			}
			wpr.Note = GiftGroup.Note;
			wpr.promId = wxRulePromBill.PromId;
			
			wpr.LimitGiftGroupNumber = GiftGroup.LimitGiftGroupNumber;
			wpr.GiftGroupNumber = GiftGroup.GiftGroupNumber;
			
			// Clears the prize's items list before copying the group's items into it.
			wpr.items.Clear();
			if (GiftGroup.GiftGroupItems != null)
			{
				for (int i = 0; i < GiftGroup.GiftGroupItems.Count; i++)
				{
					WXPrizeItem item = new WXPrizeItem();
					item.GiftId = GiftGroup.GiftGroupItems[i].GiftId;
					item.GiftType = GiftGroup.GiftGroupItems[i].GiftType;
					item.CouponValidDate = GiftGroup.GiftGroupItems[i].ValidDate;
					item.CouponMoney = GiftGroup.GiftGroupItems[i].WonMoney;
					wpr.items.Add(item);
				}
			}
			return wpr;
		}

		/// <summary>
		/// Chooses a gift group for this request, or leaves prize null when nothing is left. With
		/// GiftGroups null the result is null.
		/// </summary>
		private static void CalcPrizeOfProm(out WXPrize prize, WXPromBill wxRulePromBill, List<WXPrize> wonPrizeList)
		{
			prize = null;
			if (wxRulePromBill.GiftGroups == null)
			{
				return;
			}
			// With exactly one group, every JC count in wonPrizeList is summed against that
			// group's limit. Example: counts 4 and 2 against a limit of 10 give 6 < 10, so a prize
			// is built.
			if (wxRulePromBill.GiftGroups.Count == 1)
			{
				int wonNum = 0;
				for (int i = 0; i < wonPrizeList.Count; i++)
				{
					wonNum = wonNum + wonPrizeList[i].WonNum;
				}
				if (wonNum < wxRulePromBill.GiftGroups[0].LimitGiftGroupNumber)
				{
					prize = SetPrizeValues(wxRulePromBill, wxRulePromBill.GiftGroups[0]);
				}
				else
				{
					prize = null;
				}
				return;
			}
			// With several groups, a candidate prize is built for each group and given that
			// group's issued count, matched by Inx; groups with no JC row keep WonNum as set by
			// WXPrize.
			List<WXPrize> PrizeInfo = new List<WXPrize>();
			foreach (WXGiftGroup wxGiftGroup in wxRulePromBill.GiftGroups)
			{
				WXPrize wpr = SetPrizeValues(wxRulePromBill, wxGiftGroup);
				PrizeInfo.Add(wpr);
			}
			foreach (WXPrize chkprize in PrizeInfo)
			{
				for (int i = 0; i < wonPrizeList.Count; i++)
				{
					if (chkprize.Inx == wonPrizeList[i].Inx)
					{
						chkprize.WonNum = wonPrizeList[i].WonNum;
						break;
					}
				}
			}
			// Total remaining stock across the groups, computed as limit minus issued for each
			// group.
			int totalItems = 0;
			foreach (WXPrize chkprize in PrizeInfo)
			{
				totalItems = totalItems + (chkprize.LimitGiftGroupNumber - chkprize.WonNum);
			}
			// Draws a ticket from 1 to totalItems, so each group's chance is proportional to its
			// remaining stock. With totalItems of 0 or less the ticket stays 0.
			int PlayerRanPrize = 0;
			if (totalItems > 1)
			{
				PlayerRanPrize = new Random(Guid.NewGuid().GetHashCode()).Next(totalItems) + 1;
			}
			else if (totalItems == 1)
			{
				PlayerRanPrize = 1;
			}
			// Walks the groups, subtracting each group's remainder until the ticket fits. Example:
			// remainders 3 and 5 give totalItems 8. Ticket 5 is above 3 and becomes 2, which falls
			// in the second group. A ticket of 0 is taken by the first group whose remainder is
			// not negative, and conformLimit's conditional update then decides.
			foreach (WXPrize chkprize in PrizeInfo)
			{
				if (PlayerRanPrize <= (chkprize.LimitGiftGroupNumber - chkprize.WonNum))
				{
					prize = chkprize;
					break;
				}
				else
				{
					PlayerRanPrize = PlayerRanPrize - (chkprize.LimitGiftGroupNumber - chkprize.WonNum);
				}
			}
		}

		/// <summary>
		/// Loads the active bill for promType and runs the read-only checkLimit for openId, so the
		/// caller can see whether the user may play. The member's remaining daily count lands in
		/// PromBillList.hyxzsl. Returns true only when msg stayed empty.
		/// </summary>
		public static bool GetPromBillList(out string msg, out string ErrorMsg, string openId, Int32 promType, out WXPromBill PromBillList)
		{
			msg = string.Empty;
			ErrorMsg = string.Empty;
			PromBillList = new WXPromBill();
			DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
			DbCommand cmd = conn.CreateCommand();
			StringBuilder tmpSql = new StringBuilder();
			try
			{
				conn.Open();
			}
			catch (Exception exp)
			{
				msg = "数据库连接出错";
				ErrorMsg = msg + " " + exp.Message;
			}
			// A failed Open sets msg, so no query runs and the connection is not used further.
			if (msg.Length == 0)
			{
				try
				{
					DateTime serverTime = DbUtils.GetDbServerTime(cmd);
					// A null bill or one with BillId 0 or less counts as no running activity.
					PromRuleSearcher.LookupPromRuleList(out PromBillList, cmd, promType, serverTime);
					if ((PromBillList != null) && (PromBillList.BillId > 0))
					{
						List<WXPrize> wonPrizeList = new List<WXPrize>();
						// The return value is not acted on here; checkLimit's outcome reaches the
						// caller only through msg.
						if (!checkLimit(out msg, cmd,
							openId,
							serverTime,
							PromBillList,
							wonPrizeList,
							out PromBillList.hyxzsl))
						{
						}
					}
					else
					{
						msg = "活动暂未开始，敬请期待！";
					}
				}
				catch (Exception exp)
				{
					msg = "微信服务处理出错";
					if (exp is MyDbException)
					{
						ErrorMsg = msg + " " + exp.Message;
					}
					else
					{
						ErrorMsg = msg + " " + exp.Message + " " + cmd.CommandText;
					}
				}
				finally
				{
					conn.Close();
				}
			}
			return msg.Length == 0;
		}

		/// <summary>
		/// Plays one draw for openId and returns the prize won. When billId is 0 or less, the
		/// newest bill with STATUS=2 and DJLX equal to type is used; otherwise the bill is looked
		/// up by billId. A draw requires a member row for the OPENID. Counters, the prize record,
		/// its items and any coupon or points credit are written in a single transaction, which is
		/// committed only when msg stays empty.
		/// </summary>
		public static bool WXPromProc(out string msg, out string ErrorMsg, out WXPrize prize, Int32 billId, string openId, int type)
		{
			msg = string.Empty;
			ErrorMsg = string.Empty;
			prize = null;
			DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
			DbCommand cmd = conn.CreateCommand();
			StringBuilder tmpSql = new StringBuilder();
			DbDataReader dr = null;
			try
			{
				conn.Open();
			}
			catch (Exception exp)
			{
				msg = "数据库连接出错";
				ErrorMsg = msg + " " + exp.Message;
			}
			if (msg.Length == 0)
			{
				try
				{
					DateTime serverTime = DbUtils.GetDbServerTime(cmd);
					WXPromBill wxRulePromBill = null;
					Boolean ret = true;
					// Only the newest matching bill by JLBH is examined; its date range is checked
					// against the server date, not the local clock.
					if (billId <= 0)
					{
						cmd.Parameters.Clear();
						tmpSql.Length = 0;
						tmpSql.Append("select JLBH,GZID,CXID,KSRQ,JSRQ from WX_LPFFGZDYD where STATUS=2 and DJLX=" + type + " order by JLBH desc ");
						cmd.CommandText = tmpSql.ToString();
						dr = cmd.ExecuteReader();
						if (dr.Read())
						{
							Int32 promBillId = DbUtils.GetInt(dr, 0);
							Int32 promRuleId = DbUtils.GetInt(dr, 1);
							Int32 promId = DbUtils.GetInt(dr, 2);
							DateTime StartDate;
							DateTime EndDate;
							StartDate = DbUtils.GetDateTime(dr, 3);
							EndDate = DbUtils.GetDateTime(dr, 4);
							// Both tests run, so a bill whose start lies in the future and whose
							// end lies in the past reports the ended message.
							if (StartDate > serverTime.Date)
							{
								msg = "活动暂未开始，敬请期待！";
							}
							if (EndDate < serverTime.Date)
							{
								msg = "活动已结束！敬请期待下次活动！";
							}
							// The rule comes from the in-memory pool of PromRuleSearcher; a pool
							// miss leaves wxRulePromBill null, which is reported below as no rule.
							WXPromBill wxRulePromBill_Current = PromRuleSearcher.WXPromRuleBillPool.GetRuleBill(promBillId, promRuleId, promId);
							if (wxRulePromBill_Current != null)
							{
								wxRulePromBill = wxRulePromBill_Current;
							}
						}
						else
						{
							msg = "活动暂未开始，敬请期待！";
						}
						dr.Close();
						if (msg.Length > 0)
						{
							return false;
						}
					}
					else
					{
						// On failure LookupPromRule has already filled msg, and the early return
						// still closes the connection through the finally.
						ret = PromRuleSearcher.LookupPromRule(out msg, out wxRulePromBill, cmd, billId, serverTime);
						if (!ret)
						{
							return false;
						}
					}
					if (wxRulePromBill == null)
					{
						msg = "没有活动规则！";
					}
					if (msg.Length == 0)
					{
						//查询身价
						Int32 hyid = 0;
						string hyno = "";
						Int32 hytype = 0;
						// Store id from the mdid setting. It is used for coupon credits and for
						// points unless the bill names its own store.
						Int32 promMdId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
						tmpSql.Length = 0;
						// Only the first member row for this OPENID is read; hyid of 0 or less
						// means no member, and the draw is refused.
						tmpSql.Append("select HYID,HYKTYPE,HYK_NO from HYK_HYXX where OPENID = '").Append(EscapeSqlText(openId)).Append("'");
						cmd.CommandText = tmpSql.ToString();
						dr = cmd.ExecuteReader();
						if (dr.Read())
						{
							hyid = DbUtils.GetInt(dr, 0);
							hytype = DbUtils.GetInt(dr, 1);
							hyno = DbUtils.GetString(dr, 2);
						}
						dr.Close();
						if (hyid <= 0)
						{
							msg = "您不是会员，无法参加活动！";
							return false;
						}
						List<WXPrize> wonPrizeList = new List<WXPrize>();
						// Quick read-only rejection before any transaction is opened; it also
						// fills wonPrizeList for the draw.
						if (!checkLimit(out msg, cmd,
							openId,
							serverTime,
							wxRulePromBill,
							wonPrizeList,
							out wxRulePromBill.hyxzsl))
						{
							return false;
						}
						CalcPrizeOfProm(out prize, wxRulePromBill, wonPrizeList);
						if (prize != null)
						{
							// Taken before the transaction, so a rolled-back draw still uses up
							// this sequence number.
							Int32 seq = SeqGenerator.GetSeq("WX_LPFFZX_HY_MX");
							Int32 YHQMXSEQ = 0;
							int wxJfseq = 0;
							int wxJfMxseq = 0;
							DbTransaction insertTran = conn.BeginTransaction();
							try
							{
								cmd.Transaction = insertTran;
								ret = false;
								ret = conformLimit(out msg, cmd,
									openId,
									serverTime,
									wxRulePromBill,
									prize);
								int retryCount = 0;
								// Retries happen only for bills with more than one schedule entry.
								// Each retry rolls back, opens a new transaction, re-reads the
								// limits and redraws. retryCount stops the loop after the third
								// retry: the loop breaks when a retry fails while the count is
								// already 2. With a single entry, the first failure goes straight
								// to rollback with conformLimit's msg.
								if (wxRulePromBill.Items.Count > 1)
								{
									while (!ret)
									{
										// The failed try may have raised some counters: they are undone, and
										// the prizes won are read afresh, before the next try.
										insertTran.Rollback();
										insertTran = conn.BeginTransaction();
										cmd.Transaction = insertTran;
										wonPrizeList.Clear();
										if (!checkLimit(out msg, cmd,
											openId,
											serverTime,
											wxRulePromBill,
											wonPrizeList,
											out wxRulePromBill.hyxzsl))
										{
											insertTran.Rollback();
											return false;
										}
										CalcPrizeOfProm(out prize, wxRulePromBill, wonPrizeList);
										if (prize == null)
										{
											break;
										}
										ret = conformLimit(out msg, cmd, openId, serverTime, wxRulePromBill, prize);
										if (ret || retryCount >= 2) break;
										retryCount++;
									}
								}
								// A redraw that finds no stock ends as sold out even if the retry
								// loop broke early.
								if (prize == null)
								{
									ret = false;
									msg = "奖品已抢光，感谢您的参与！";
								}
								if (ret)
								{
									prize.seq = seq;
									tmpSql.Length = 0;
									// The gift group's name and items are re-read from
									// WX_LPZDEF_YHQ and WX_LPZDEF_YHQ_ITEM by GiftGroupId,
									// replacing what SetPrizeValues copied from the cached rule.
									tmpSql.Append("select MC from WX_LPZDEF_YHQ where ID = ").Append(prize.GiftGroupId);
									cmd.CommandText = tmpSql.ToString();
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										prize.GiftGroupName = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
									}
									dr.Close();

									prize.items.Clear();
									tmpSql.Length = 0;
									tmpSql.Append("select LPID,LPLX,JSRQ,JE from WX_LPZDEF_YHQ_ITEM where ID = ").Append(prize.GiftGroupId);
									cmd.CommandText = tmpSql.ToString();
									dr = cmd.ExecuteReader();
									while (dr.Read())
									{
										WXPrizeItem item = new WXPrizeItem();
										prize.items.Add(item);
										item.GiftId = DbUtils.GetInt(dr, 0);
										item.GiftType = DbUtils.GetInt(dr, 1);
										item.CouponValidDate = DbUtils.GetDateTime(dr, 2);
										item.CouponMoney = DbUtils.GetDouble(dr, 3);
										// Every item gets the group's GiftGroupNumber as its
										// quantity.
										item.GiftNumber = prize.GiftGroupNumber;
									}
									dr.Close();

									tmpSql.Length = 0;
									// The header row is keyed by seq (JYBH). It records the bill,
									// store and member, and the RQ, DJSJ and LJYXQ values are
									// bound as named parameters added after the text is built.
									tmpSql.Append("insert into WX_LPFFZX_HY_MX(JYBH,OPENID,CXID,GZID,RQ,JC,ID,FFSL,DJSJ,DJLX,LJYXQ,DJJLBH,MDID,HYID)");
									tmpSql.Append("values(").Append(seq);
									tmpSql.Append(",'").Append(EscapeSqlText(openId));
									tmpSql.Append("',").Append(wxRulePromBill.PromId);
									tmpSql.Append(",").Append(wxRulePromBill.RuleId);
									DbUtils.SpellSqlParameter(conn, tmpSql, ",", "RQ", "");
									tmpSql.Append(",").Append(prize.Inx);
									tmpSql.Append(",").Append(prize.GiftGroupId);
									tmpSql.Append(",").Append(prize.GiftGroupNumber);
									DbUtils.SpellSqlParameter(conn, tmpSql, ",", "DJSJ", "");
									tmpSql.Append(",").Append(wxRulePromBill.BillType);
									DbUtils.SpellSqlParameter(conn, tmpSql, ",", "LJYXQ", "");
									tmpSql.Append(",").Append(wxRulePromBill.BillId);
									tmpSql.Append(",").Append(wxRulePromBill.StoreId);
									tmpSql.Append(",").Append(hyid);
									tmpSql.Append(")");
									cmd.CommandText = tmpSql.ToString();
									DbUtils.AddDatetimeInputParameterAndValue(cmd, "RQ", serverTime.Date);
									DbUtils.AddDatetimeInputParameterAndValue(cmd, "DJSJ", serverTime);
									DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", wxRulePromBill.PrizeValidDate);
									cmd.ExecuteNonQuery();
									// Parameters are cleared after each statement so the next
									// command does not carry stale values.
									cmd.Parameters.Clear();

									if (prize.items != null)
									{
										for (int i = 0; i < prize.items.Count; i++)
										{
											tmpSql.Length = 0;
											// For a member and GiftType 1 or above, the item is
											// stored with STATUS 1 and an LJSJ time; otherwise
											// with STATUS 0 and no LJSJ column. The column list
											// and value list must change together.
											tmpSql.Append("insert into WX_LPFFZX_HY_MXITEM(JYBH,ID,LPID,LPLX,FFSL,JSRQ,JE,STATUS");
											if (hyid > 0 && prize.items[i].GiftType >= 1)
											{
												tmpSql.Append(",LJSJ");
											}
											tmpSql.Append(")");
											tmpSql.Append("values(").Append(seq);
											tmpSql.Append(",").Append(prize.GiftGroupId);
											tmpSql.Append(",").Append(prize.items[i].GiftId);
											tmpSql.Append(",").Append(prize.items[i].GiftType);
											tmpSql.Append(",").Append(prize.items[i].GiftNumber);
											DbUtils.SpellSqlParameter(conn, tmpSql, ",", "JSRQ", "");
											tmpSql.Append(",").Append(prize.items[i].CouponMoney.ToString("f2"));
											if (hyid > 0 && prize.items[i].GiftType >= 1)
											{
												tmpSql.Append(",1");
												DbUtils.SpellSqlParameter(conn, tmpSql, ",", "LJSJ", "");
											}
											else
											{
												tmpSql.Append(",0");
											}
											tmpSql.Append(")");
											cmd.CommandText = tmpSql.ToString();
											DateTime dtPrizeDate = prize.items[i].CouponValidDate;
											// An item without a validity date (DateTime.MinValue)
											// gets the local current time as JSRQ.
											if (prize.items[i].CouponValidDate == DateTime.MinValue)
											{
												dtPrizeDate = DateTime.Now;
											}
											DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", dtPrizeDate);
											if (hyid > 0 && prize.items[i].GiftType >= 1)
											{
												DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJSJ", serverTime);
											}
											cmd.ExecuteNonQuery();
											cmd.Parameters.Clear();
											if (hyid > 0)
											{
												// Type 1 items are credited as coupons with a fresh
												// HYK_YHQCLJL sequence; the prize seq links the
												// credit to this draw.
												if (prize.items[i].GiftType == 1)		//送电子券
												{
													YHQMXSEQ = SeqGenerator.GetSeq("HYK_YHQCLJL");

													WeiXinBase_Proc.ProcSetCoupon(out msg, "微信游戏送券", Global_Variables.CouponWXGameType, hyid, prize.items[i].GiftId, YHQMXSEQ, seq, promMdId, wxRulePromBill.StoreId, serverTime, prize.items[i].CouponValidDate, prize.items[i].CouponMoney, cmd);

												}
												if (prize.items[i].GiftType == 2)		//送积分
												{
													wxJfseq = SeqGenerator.GetSeq("HYK_JFBDD");
													wxJfMxseq = SeqGenerator.GetSeq("HYK_JFBDJLMX");

													// Once a positive StoreId replaces promMdId, later
													// items in this loop keep that store as well.
													if(wxRulePromBill.StoreId > 0)
													{
														promMdId = wxRulePromBill.StoreId;
													}

													WeiXinBase_Proc.ProcPointExchangeBill(out msg, 0, promMdId, cmd, hyid, hytype, prize.items[i].CouponMoney, "微信游戏送积分", wxJfseq, wxJfMxseq, Global_Variables.PointCLLX_JFBDD, Global_Variables.PointBJ_Game, hyno, serverTime);
												}
											}
											// A non-empty msg from either credit call stops the
											// item loop, and the check after it rolls the whole
											// draw back, counters included.
											if (msg.Length > 0)
											{
												break;
											}
										}
									}
								}
								if (msg.Length > 0)
								{
									insertTran.Rollback();
								}
								else
								{
									insertTran.Commit();
								}
							}
							catch (Exception exp)
							{
								insertTran.Rollback();
								throw exp;
							}
						}
					}
				}
				catch (Exception exp)
				{
					msg = "微信服务处理出错";
					if (exp is MyDbException)
					{
						ErrorMsg = msg + " " + exp.Message;
					}
					else
					{
						ErrorMsg = msg + " " + exp.Message + " " + cmd.CommandText;
					}
				}
				finally
				{
					conn.Close();
				}
			}
			return msg.Length == 0;
		}

		/// <summary>
		/// Gathers everything shown to a user: the WX_NO from WX_USER, unexpired prize headers
		/// joined with their promotion, gift group and JC rows, survey rewards from WX_DCJL, the
		/// items of each prize and display names for gifts. Returns true when msg stayed empty.
		/// </summary>
		public static bool GetPromPrizeItem(out string msg, out string ErrorMsg, string openId, out WXUser wxuser)
		{
			msg = string.Empty;
			ErrorMsg = string.Empty;
			wxuser = new WXUser();
			DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
			DbCommand cmd = conn.CreateCommand();
			StringBuilder tmpSql = new StringBuilder();
			DbDataReader dr = null;
			try
			{
				conn.Open();
			}
			catch (Exception exp)
			{
				msg = "数据库连接出错";
				ErrorMsg = msg + " " + exp.Message;
			}
			if (msg.Length == 0)
			{
				try
				{
					DateTime serverDay = DbUtils.GetDbServerTime(cmd);
					cmd.Parameters.Clear();
					tmpSql.Length = 0;
					tmpSql.Append("select WX_NO from WX_USER ");
					tmpSql.Append(" where OPENID = '").Append(EscapeSqlText(openId)).Append("'");
					cmd.CommandText = tmpSql.ToString();
					dr = cmd.ExecuteReader();
					if (dr.Read())
					{
						wxuser.WXNumber = DbUtils.GetString(dr, 0);
					}
					dr.Close();

					if (wxuser.item == null)
					{
						wxuser.item = new List<WXPrize>();
					}

					cmd.Parameters.Clear();
					tmpSql.Length = 0;
					// Headers are kept only when their ID is above 0 and their LJYXQ is not before
					// the server date, so expired prizes are left out.
					tmpSql.Append("select a.JYBH,a.CXID,b.CXZT,a.LJYXQ,c.ID,c.MC,d.MC,a.DJLX,a.DJSJ ");
					tmpSql.Append(" from WX_LPFFZX_HY_MX a,WX_CXHDDEF b,WX_LPZDEF_YHQ c,WX_JCDEF d where a.CXID = b.CXID and a.ID = c.ID ");
					tmpSql.Append(" and a.JC=d.JC and a.ID>0");
					tmpSql.Append(" and OPENID = '").Append(EscapeSqlText(openId)).Append("'");
					DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, " and ", "LJYXQ", " >= ");
					cmd.CommandText = tmpSql.ToString();
					DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", serverDay.Date);
					dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						WXPrize wpr = new WXPrize();
						wxuser.item.Add(wpr);
						wpr.seq = DbUtils.GetInt(dr, 0);
						wpr.promId = DbUtils.GetInt(dr, 1);
						wpr.promName = DbUtils.GetString(dr, 2, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
						wpr.prizeValidDate = DbUtils.GetDateTime(dr, 3);
						wpr.GiftGroupId = DbUtils.GetInt(dr, 4);
						wpr.GiftGroupName = DbUtils.GetString(dr, 5, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
						wpr.Note = DbUtils.GetString(dr, 6);
						wpr.DJLX = DbUtils.GetInt(dr, 7);
						wpr.DJSJ = DbUtils.GetDateTime(dr, 8);
					}
					dr.Close();
					if (wxuser.dcitem == null)
					{
						wxuser.dcitem = new List<WXDCPrize>();
					}

					
					//微调查
					cmd.Parameters.Clear();
					// Survey rewards use the same LJYXQ filter and are always labelled with a
					// fixed survey name.
					tmpSql.Length = 0;
					tmpSql.Append("select LPID,LPLX,JSRQ,JE,STATUS ");
					tmpSql.Append(" from WX_DCJL ");
					tmpSql.Append(" where OPENID = '").Append(EscapeSqlText(openId)).Append("'");
					DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, " and ", "LJYXQ", " >= ");
					cmd.CommandText = tmpSql.ToString();
					DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJYXQ", serverDay.Date);
					dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						WXDCPrize wpr = new WXDCPrize();
						wxuser.dcitem.Add(wpr);
						wpr.promName = "微调查";
						wpr.GiftId = DbUtils.GetInt(dr, 0);
						wpr.GiftType = DbUtils.GetInt(dr, 1);
						wpr.CouponValidDate = DbUtils.GetDateTime(dr, 2);
						wpr.CouponMoney = DbUtils.GetDouble(dr, 3);
						wpr.Status = DbUtils.GetInt(dr, 4);
					}
					dr.Close();

					// Survey gift names: type 1 is looked up in YHQDEF, type 2 in HYK_JFFHLPXX,
					// and type 3 gets a fixed points label; other types keep no name.
					foreach (var dx in wxuser.dcitem)
					{
						for (int i = 0; i < wxuser.dcitem.Count; i++)
						{
							if (wxuser.dcitem[i].GiftType == 1)
							{
								cmd.Parameters.Clear();
								tmpSql.Length = 0;
								tmpSql.Append("select YHQMC from YHQDEF where YHQID = ").Append(wxuser.dcitem[i].GiftId);
								cmd.CommandText = tmpSql.ToString();
								dr = cmd.ExecuteReader();
								if (dr.Read())
								{
									wxuser.dcitem[i].GiftName = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
								}
								dr.Close();
							}
							else if (wxuser.dcitem[i].GiftType == 2)
							{
								cmd.Parameters.Clear();
								tmpSql.Length = 0;
								tmpSql.Append("select LPMC from HYK_JFFHLPXX where LPID = ").Append(wxuser.dcitem[i].GiftId);
								cmd.CommandText = tmpSql.ToString();
								dr = cmd.ExecuteReader();
								if (dr.Read())
								{
									wxuser.dcitem[i].GiftName = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
								}
								dr.Close();
							}
							else if (wxuser.dcitem[i].GiftType == 3)
							{
								wxuser.dcitem[i].GiftName = "积分";
							}
						}
					}



					if (wxuser.item.Count > 0)
					{
						cmd.Parameters.Clear();
						tmpSql.Length = 0;
						tmpSql.Append("select JYBH,LPID,LPLX,FFSL,JSRQ,JE,STATUS ");
						tmpSql.Append(" from WX_LPFFZX_HY_MXITEM ");
						// Builds the key filter from the headers' seq values: one header gives
						// JYBH = 7, while headers 7 and 9 give JYBH in (7,9).
						if (wxuser.item.Count == 1)
						{
							tmpSql.Append(" where   JYBH = ").Append(wxuser.item[0].seq);
						}
						else
						{
							tmpSql.Append(" where  JYBH in (").Append(wxuser.item[0].seq);
							for (int i = 1; i < wxuser.item.Count; i++)
							{
								tmpSql.Append(",").Append(wxuser.item[i].seq);
							}
							tmpSql.Append(")");
						}
						cmd.CommandText = tmpSql.ToString();
						dr = cmd.ExecuteReader();
						while (dr.Read())
						{
							Int32 seq = DbUtils.GetInt(dr, 0);
							Int32 lpid = DbUtils.GetInt(dr, 1);
							Int32 lplx = DbUtils.GetInt(dr, 2);
							// Each item row is attached to the header with the same seq. Only LPLX
							// 0 with LPID above 0, LPLX 1 and LPLX 2 are kept, and any other row
							// is dropped.
							foreach (WXPrize wpr in wxuser.item)
							{
								if (seq == wpr.seq)
								{
									if (lplx == 0 && lpid > 0)
									{
										WXPrizeItem item = new WXPrizeItem();
										wpr.items.Add(item);
										item.GiftId = DbUtils.GetInt(dr, 1);
										item.GiftType = DbUtils.GetInt(dr, 2);
										item.GiftNumber = DbUtils.GetInt(dr, 3);
										item.CouponValidDate = DbUtils.GetDateTime(dr, 4);
										item.CouponMoney = DbUtils.GetDouble(dr, 5);
										item.Status = DbUtils.GetInt(dr, 6);
										break;
									}
									else if (lplx == 1)
									{
										WXPrizeItem item = new WXPrizeItem();
										wpr.items.Add(item);
										item.GiftId = DbUtils.GetInt(dr, 1);
										item.GiftType = DbUtils.GetInt(dr, 2);
										item.GiftNumber = DbUtils.GetInt(dr, 3);
										item.CouponValidDate = DbUtils.GetDateTime(dr, 4);
										item.CouponMoney = DbUtils.GetDouble(dr, 5);
										item.Status = DbUtils.GetInt(dr, 6);
										break;
									}
									else if (lplx == 2)
									{
										WXPrizeItem item = new WXPrizeItem();
										wpr.items.Add(item);
										item.GiftId = DbUtils.GetInt(dr, 1);
										item.GiftType = DbUtils.GetInt(dr, 2);
										item.GiftNumber = DbUtils.GetInt(dr, 3);
										item.CouponValidDate = DbUtils.GetDateTime(dr, 4);
										item.CouponMoney = DbUtils.GetDouble(dr, 5);
										item.Status = DbUtils.GetInt(dr, 6);
										break;
									}
								}
							}
						}
						dr.Close();
						//查找奖品名称
						cmd.Parameters.Clear();
						// Prize item names use a different type mapping from surveys: 1 comes from
						// YHQDEF, 0 from HYK_JFFHLPXX, and 2 gets the points label.
						foreach (var wpr in wxuser.item)
						{
							for (int i = 0; i < wpr.items.Count; i++)
							{
								if (wpr.items[i].GiftType == 1)
								{
									cmd.Parameters.Clear();
									tmpSql.Length = 0;
									tmpSql.Append("select YHQMC from YHQDEF where YHQID = ").Append(wpr.items[i].GiftId);
									cmd.CommandText = tmpSql.ToString();
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										wpr.items[i].GiftName = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
									}
									dr.Close();
								}
								else if (wpr.items[i].GiftType == 0)
								{
									cmd.Parameters.Clear();
									tmpSql.Length = 0;
									tmpSql.Append("select LPMC from HYK_JFFHLPXX where LPID = ").Append(wpr.items[i].GiftId);
									cmd.CommandText = tmpSql.ToString();
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										wpr.items[i].GiftName = DbUtils.GetString(dr, 0, V_CrmDbCharSetIsNotChinese, BaseConfig.TextEncode.UTF8DB);
									}
									dr.Close();
								}
								else if (wpr.items[i].GiftType == 2)
								{
									wpr.items[i].GiftName = "积分";
								}

							}
						}
					}
				}
				catch (Exception exp)
				{
					msg = "微信服务处理出错";
					if (exp is MyDbException)
					{
						ErrorMsg = msg + " " + exp.Message;
					}
					else
					{
						ErrorMsg = msg + " " + exp.Message + " " + cmd.CommandText;
					}
				}
				finally
				{
					conn.Close();
				}
			}
			return msg.Length == 0;
		}

		/// <summary>
		/// Credits procMoney to the member's coupon account, keyed by HYID, YHQID, JSRQ and MDFWDM,
		/// and writes one HYK_YHQCLJL record holding the resulting balance. It runs on the caller's
		/// command and transaction and sets no msg itself, so it returns true unless a statement
		/// throws.
		/// </summary>
		private static bool ProcCoupon(out string msg,
			int vipId,
			int couponType,
			int procSeq,
			int billId,
			int storeId,
			DateTime procTime,
			DateTime validDate,
			string payStoreScope,
			double procMoney,
			DbCommand cmd)
		{
			msg = string.Empty;
			StringBuilder tmpSql = new StringBuilder();

			cmd.Parameters.Clear();
			tmpSql.Length = 0;
			tmpSql.Append("update HYK_YHQZH set JE = JE + ").Append(procMoney.ToString("f2"));
			tmpSql.Append(" where YHQID = ").Append(couponType);
			tmpSql.Append("   and HYID = ").Append(vipId);
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, " and ", "JSRQ", "=");
			// An empty store scope is stored and matched as a single space, so the update, the
			// insert and the balance read all use the same key.
			if (payStoreScope.Length == 0)
			{
				tmpSql.Append("   and MDFWDM = ' '");
			}
			else
			{
				tmpSql.Append("   and MDFWDM = '").Append(payStoreScope).Append("'");
			}
			cmd.CommandText = tmpSql.ToString();
			DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
			// No matching account means the first credit: a new row is inserted with JYDJJE 0 and
			// JE set to the amount.
			if (cmd.ExecuteNonQuery() == 0)
			{
				cmd.Parameters.Clear();
				tmpSql.Length = 0;
				tmpSql.Append("insert into HYK_YHQZH(HYID,YHQID,JSRQ,MDFWDM,JYDJJE,JE) ");
				tmpSql.Append("  values(").Append(vipId);
				tmpSql.Append(",").Append(couponType);
				DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, ",", "JSRQ", "");
				if (payStoreScope.Length == 0)
				{
					tmpSql.Append(",' '");
				}
				else
				{
					tmpSql.Append(",'").Append(payStoreScope).Append("'");
				}
				tmpSql.Append(",0,").Append(procMoney.ToString("f2"));
				tmpSql.Append(")");
				cmd.CommandText = tmpSql.ToString();
				DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
				cmd.ExecuteNonQuery();
				cmd.Parameters.Clear();
			}
			double merchYHQZH = 0;
			cmd.Parameters.Clear();
			tmpSql.Length = 0;
			tmpSql.Append("select JE, JYDJJE from HYK_YHQZH ");
			tmpSql.Append("where YHQID = ").Append(couponType);
			tmpSql.Append("  and HYID = ").Append(vipId);
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, " and ", "JSRQ", "=");
			if (payStoreScope.Length == 0)
			{
				tmpSql.Append("   and MDFWDM = ' '");
			}
			else
			{
				tmpSql.Append("   and MDFWDM = '").Append(payStoreScope).Append("'");
			}
			cmd.CommandText = tmpSql.ToString();
			DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
			DbDataReader dr = cmd.ExecuteReader();
			if (dr.Read())
			{
				// The balance is JE plus JYDJJE after the credit. Example: JE 20 and JYDJJE 5
				// before a credit of 10 give JE 30 and a YE of 35.00.
				merchYHQZH = DbUtils.GetDouble(dr, 0) + DbUtils.GetDouble(dr, 1);
			}
			dr.Close();
			cmd.Parameters.Clear();

			tmpSql.Length = 0;
			// The record uses CLLX 1 and SKTNO 'WX', puts the amount in JFJE with DFJE 0, and
			// binds its times and ZY text as parameters.
			tmpSql.Append("insert into HYK_YHQCLJL(JYBH,HYID,CLSJ,JZRQ,CLLX,YHQID,JSRQ,MDFWDM,JLBH,MDID,SKTNO,ZY,JFJE,DFJE,YE)");
			tmpSql.Append("  values(").Append(procSeq).Append(",").Append(vipId);
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, ",", "CLSJ", "");
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, ",", "JZRQ", "");
			tmpSql.Append(",1");
			tmpSql.Append(",").Append(couponType);
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, ",", "JSRQ", "");
			if (payStoreScope.Length == 0)
			{
				tmpSql.Append(",' '");
			}
			else
			{
				tmpSql.Append(",'").Append(payStoreScope).Append("'");
			}
			tmpSql.Append(",").Append(billId);
			tmpSql.Append(",").Append(storeId);
			tmpSql.Append(",'").Append("WX").Append("'");
			DbUtils.SpellSqlParameter(cmd.Connection, tmpSql, ",", "ZY", "");
			tmpSql.Append(",").Append(procMoney);
			tmpSql.Append(",0");
			tmpSql.Append(",").Append(merchYHQZH.ToString("f2"));
			tmpSql.Append(")");
			cmd.CommandText = tmpSql.ToString();
			cmd.Parameters.Clear();
			DbUtils.AddDatetimeInputParameterAndValue(cmd, "CLSJ", procTime);
			DbUtils.AddDatetimeInputParameterAndValue(cmd, "JZRQ", procTime.Date);
			DbUtils.AddDatetimeInputParameterAndValue(cmd, "JSRQ", validDate);
			DbUtils.AddStrInputParameterAndValue(cmd, 40, "ZY", "微信存券", V_CrmDbCharSetIsNotChinese);
			cmd.ExecuteNonQuery();
			cmd.Parameters.Clear();

			return msg.Length == 0;
		}

		/// <summary>
		/// Claims every unclaimed coupon item (LPLX 1, STATUS 0) of prize seq for the member bound
		/// to openId, crediting each through ProcCoupon in one transaction. A timing record of the
		/// request and its outcome is always written at the end.
		/// </summary>
		public static bool ProcPrize(out string msg, int seq, string openId)
		{
			DateTime ConnectStart = DateTime.Now;
			msg = string.Empty;
			Int32 vipId = 0;
			Int32 promMdId = Convert.ToInt32(ConfigurationManager.AppSettings["mdid"]);
			//获取数据库链接限制
			if (PromRuleSearcher.clientCount.Inc(1) > Convert.ToInt32(ConfigurationManager.AppSettings["maxpool"]))
			{
				// Reached when the count returned by Inc exceeds maxpool. The increment is undone
				// at once, because the finally that normally decrements is not entered on this
				// path.
				msg = "系统繁忙，请稍后再试！";
				PromRuleSearcher.clientCount.Dec(1);
			}
			if (msg.Length == 0)
			{
				try
				{
					DbConnection conn = CyDbConnManager.GetDbConnection("CRMDB");
					DbCommand cmd = conn.CreateCommand();
					StringBuilder tmpSql = new StringBuilder();
					DbDataReader dr = null;
					try
					{
						conn.Open();
					}
					catch (Exception exp)
					{
						string ErrorMsg = string.Empty;
						msg = "数据库连接出错";
						ErrorMsg = msg + " " + exp.Message;
						WXServerPlatform.WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + ErrorMsg);
					}
					if (msg.Length == 0)
					{
						try
						{
							DateTime serverDay = DbUtils.GetDbServerTime(cmd);
							tmpSql.Length = 0;
							tmpSql.Append("select HYID from HYK_HYXX where OPENID = '").Append(EscapeSqlText(openId)).Append("'");
							cmd.CommandText = tmpSql.ToString();
							dr = cmd.ExecuteReader();
							if (dr.Read())
							{
								vipId = DbUtils.GetInt(dr, 0);
							}
							else
							{
								msg = "您还没有绑定会员卡";
							}
							dr.Close();
							int YHQID = 0;
							int MDID = 0;
							List<WXPrizeItem> dzqitem = new List<WXPrizeItem>();
							if (msg.Length == 0)
							{
								tmpSql.Length = 0;
								tmpSql.Append("select OPENID,LJYXQ,ID,MDID from WX_LPFFZX_HY_MX where JYBH = ").Append(seq);
								cmd.CommandText = tmpSql.ToString();
								dr = cmd.ExecuteReader();
								if (dr.Read())
								{
									// The prize may only be claimed by the OPENID it was recorded
									// for.
									if (!DbUtils.GetString(dr, 0).Equals(openId))
									{
										msg = "微信号不一致，不能领奖";
									}
									if (msg.Length == 0)
									{
										// LJYXQ earlier than the server date means the prize has
										// expired.
										if (DbUtils.GetDateTime(dr, 1).CompareTo(serverDay.Date) < 0)
										{
											msg = "奖品已过期，不能领奖";
										}
									}
									if (msg.Length == 0)
									{
										YHQID = DbUtils.GetInt(dr, 2);
										MDID = DbUtils.GetInt(dr, 3);
									}
									dr.Close();
								}
								else
								{
									msg = "奖品信息不存在";
								}
								dr.Close();
							}
							string payStoreGrpCode = "";
							string lendStoreGrpCode = "";
							if (msg.Length == 0)
							{
								// The prize's store gives two MDDY codes; the coupon definition
								// later decides which of them, if either, becomes the store scope.
								if (MDID > 0)
								{
									tmpSql.Length = 0;
									tmpSql.Append(" select SHDM,MDDM from MDDY where MDID=").Append(MDID);
									cmd.CommandText = tmpSql.ToString();
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										payStoreGrpCode = DbUtils.GetString(dr, 0);
										lendStoreGrpCode = DbUtils.GetString(dr, 1);
									}
									dr.Close();
								}


								// Only items that are both coupons (LPLX 1) and unclaimed (STATUS
								// 0) are collected; none found is reported as an error.
								tmpSql.Length = 0;
								tmpSql.Append("select LPID,LPLX,JSRQ,JE,STATUS from WX_LPFFZX_HY_MXITEM where JYBH = ").Append(seq);
								tmpSql.Append(" and ID = ").Append(YHQID);
								cmd.CommandText = tmpSql.ToString();
								dr = cmd.ExecuteReader();
								while (dr.Read())
								{
									int lplx = DbUtils.GetInt(dr, 1);
									int status = DbUtils.GetInt(dr, 4);
									if (lplx == 1 && status == 0)
									{
										WXPrizeItem item = new WXPrizeItem();
										dzqitem.Add(item);
										item.GiftId = DbUtils.GetInt(dr, 0);
										item.CouponValidDate = DbUtils.GetDateTime(dr, 2);
										item.CouponMoney = DbUtils.GetDouble(dr, 3);
									}
								}
								dr.Close();
								if (dzqitem.Count <= 0)
								{
									msg = "不存在未领取的电子券奖品";
								}
							}
							if (msg.Length == 0)
							{
								int YHQMXSEQ = 0;
								DbTransaction insertTran = conn.BeginTransaction();
								try
								{
									cmd.Transaction = insertTran;
									foreach (WXPrizeItem item in dzqitem)
									{
										tmpSql.Length = 0;
										// The update also requires STATUS = 0, so of two
										// concurrent claims only one flips the flag; the other
										// sees 0 rows, fails, and rolls back.
										tmpSql.Append("update WX_LPFFZX_HY_MXITEM set STATUS=1");
										DbUtils.SpellSqlParameter(conn, tmpSql, ",", "LJSJ", "=");
										tmpSql.Append(" where JYBH = ").Append(seq);
										tmpSql.Append(" and ID = ").Append(YHQID);
										tmpSql.Append(" and LPID = ").Append(item.GiftId);
										tmpSql.Append(" and LPLX = 1 ");
										tmpSql.Append(" and STATUS = 0 ");
										cmd.CommandText = tmpSql.ToString();
										DbUtils.AddDatetimeInputParameterAndValue(cmd, "LJSJ", serverDay);
										if (cmd.ExecuteNonQuery() == 0)
										{
											msg = "不存在未领取的电子券奖品";
											break;
										}
										string YHQMDFWStr = string.Empty;
										tmpSql.Length = 0;
										tmpSql.Append("select FS_YQMDFW from YHQDEF");
										tmpSql.Append("  where YHQID = ").Append(item.GiftId);
										cmd.CommandText = tmpSql.ToString();
										dr = cmd.ExecuteReader();
										if (dr.Read())
										{
											// FS_YQMDFW 2 scopes the coupon to the SHDM code and 3
											// to the MDDM code; 1, any other value or a missing
											// row leave it empty, stored as a space by ProcCoupon.
											switch (DbUtils.GetInt(dr, 0))
											{
												case 1:
													YHQMDFWStr = "";
													break;
												case 2:
													YHQMDFWStr = payStoreGrpCode;
													break;
												case 3:
													YHQMDFWStr = lendStoreGrpCode;
													break;
											}
										}
										dr.Close();
										// Each credit gets its own HYK_YHQCLJL sequence, and the
										// prize seq is passed as the bill number.
										YHQMXSEQ = SeqGenerator.GetSeq("HYK_YHQCLJL");
										if (!ProcCoupon(out msg,
											vipId,
											item.GiftId,
											YHQMXSEQ,
											seq,
											promMdId,
											serverDay,
											item.CouponValidDate,
											YHQMDFWStr,
											item.CouponMoney,
											cmd))
										{
											break;
										}
									}
									// Any refusal rolls back every claim in this call, so the
									// items stay at STATUS 0 and can be claimed again.
									if (msg.Length > 0)
									{
										insertTran.Rollback();
									}
									else
									{
										insertTran.Commit();
									}
								}
								catch (Exception exp)
								{
									insertTran.Rollback();
									throw exp;
								}
							}
						}
						catch (Exception exp)
						{
							string ErrorMsg = string.Empty;
							msg = "微信服务处理出错";
							if (exp is MyDbException)
							{
								ErrorMsg = msg + " " + exp.Message;
							}
							else
							{
								ErrorMsg = msg + " " + exp.Message + " " + cmd.CommandText;
							}
							WXServerPlatform.WriteErrorLog("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + ErrorMsg);
						}
						finally
						{
							conn.Close();
						}
					}
				}
				finally
				{
					// Paired with the successful increment at the gate, so the counter is released
					// even when an exception escapes.
					PromRuleSearcher.clientCount.Dec(1);
				}
			}
			// The data log is written on every path, including a refusal at the gate. It is filed
			// under the request's start day and holds seq, openId, the elapsed milliseconds and
			// any msg.
			DateTime ConnectEnd = DateTime.Now;
			StringBuilder tmpConnectDateTime = new StringBuilder();
			tmpConnectDateTime.Append("\r\n").Append(ConnectStart.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" ProcPrize Request, ");
			tmpConnectDateTime.Append("\r\n    seq = ").Append(seq);
			tmpConnectDateTime.Append("\r\n    openId = ").Append(openId);
			if (msg.Length == 0)
			{
				tmpConnectDateTime.Append("\r\n").Append(ConnectEnd.ToString("yyyy-MM-dd HH:mm:ss.fff"))
					.Append(" Response ok, ").Append(ConnectEnd.Subtract(ConnectStart).TotalMilliseconds).Append(" ms:");
			}
			else
			{
				tmpConnectDateTime.Append("\r\n").Append(ConnectEnd.ToString("yyyy-MM-dd HH:mm:ss.fff"))
					.Append(" Response error, ").Append(ConnectEnd.Subtract(ConnectStart).TotalMilliseconds).Append(" ms:");
				tmpConnectDateTime.Append("\r\n    ").Append(msg);
			}
			tmpConnectDateTime.Append("\r\n");
			WXServerPlatform.WriteDataLog(ConnectStart.ToString("yyyy-MM-dd"), tmpConnectDateTime.ToString());
			return msg.Length == 0;
		}
	}
}
