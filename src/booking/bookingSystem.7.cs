/*
 * Reads a room's booking policy from the "Calendar" user configuration stored on the Calendar
 * folder of the room's mailbox, using EWS. It resolves each directory entry in BookInPolicyLegDN
 * to a mailbox address and adds it to the room's bp groups. It then copies the duration, window,
 * forwarding and processing settings into bp. Any failure is passed to AjouteDebug and swallowed.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using QuaviZo.sources;

namespace QuaviZo.booking
{

    internal partial class bookingSystem
    {
        public void ShowCalendarConfig(ExchangeService service, Room r)
        {
            try
            {
                string calendarName = r.calendarName;
                // Substring(5) drops exactly the five characters of "mail:", so "mail:abc" becomes
                // "abc".
                if (calendarName.StartsWith("mail:"))
                {
                    calendarName = calendarName.Substring(5);
                }
                AjouteDebug("ShowCalendarConfig calendar Name=" + calendarName);
                // Binding through a Mailbox targets the room's own calendar rather than the
                // calendar of the account the service signs in with.
                FolderId folderid = new FolderId(WellKnownFolderName.Calendar, new Mailbox(calendarName));
                UserConfiguration cconfig = UserConfiguration.Bind(service,
            @"Calendar", folderid, UserConfigurationProperties.All);

                // With no configuration, the method returns before bp is created, so r.bp stays as
                // it was.
                if (cconfig == null)
                {
                    return;
                }

                object objBooking;
                if (cconfig.Dictionary.TryGetValue(@"BookInPolicyLegDN", out objBooking))
                {
                    // If the stored value is not a string array, the cast throws and the catch
                    // below skips every remaining setting.
                    string[] groupsdn = (string[])objBooking;
                    for (int i = 0, ncount = groupsdn.Count(); i < ncount; i++)
                    {
                        // The lookup searches only the directory, and only the first match's
                        // address is kept for each entry.
                        NameResolutionCollection ncol = service.ResolveName(@groupsdn[i],
            ResolveNameSearchLocation.DirectoryOnly, false);
                        if (ncol != null && ncol.Count > 0)
                        {
                            // bp is created on the first resolved group.
                            if (r.bp == null) r.bp = new roomBookinPolicy();
                            r.bp.groups.Add(ncol[0].Mailbox.Address.ToString());
                        }
                    }

                }
                // The other settings are read whether or not a group resolved, so a room without
                // groups still gets a bp for its duration, window and processing flags.
                if (r.bp == null) r.bp = new roomBookinPolicy();
                {
                    object objBooking2;
                    object objBooking3;
                    object objBooking4;
                    // Each unboxing cast needs the stored type to match exactly; a mismatch throws
                    // and leaves the later keys unread.
                    if (cconfig.Dictionary.TryGetValue(@"MaximumDurationInMinutes", out objBooking4))
                    {
                        r.bp.MaximumDurationInMinutes = (int)objBooking4;
                    }
                    //BookingWindowInDays
                    if (cconfig.Dictionary.TryGetValue(@"BookingWindowInDays", out objBooking3))
                    {
                        r.bp.BookingWindowInDays = (int)objBooking3;
                    }

                    if (cconfig.Dictionary.TryGetValue(@"ForwardRequestsToDelegates", out objBooking2))
                    {
                        r.bp.ForwardRequestsToDelegates = (bool)objBooking2;
                    }

                    object objBooking5;
                    //AutomateProcessing
                    if (cconfig.Dictionary.TryGetValue(@"AutomateProcessing", out objBooking5))
                    {
                        r.bp.AutomateProcessing = (int)objBooking5;
                    }
                    object objBooking6;
                    //AllBookInPolicy
                    if (cconfig.Dictionary.TryGetValue(@"AllBookInPolicy", out objBooking6))
                    {
                        r.bp.AllBookInPolicy = (bool)objBooking6;
                    }
                }
            }
            catch (Exception ex)
            {
                // r may keep whatever values were set before the failure.
                AjouteDebug("ShowCalendarConfig catch error=" + ex.Message);
            }
        }
    }

}
