-- Example data: one booking element of the built-in calendar (mode 6), one building, two floors, three rooms.
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[nbreJours2],[btimezoneStd],[Param1])
VALUES (1, 6, 0, 0, 'headquarters.xml', 2, 7, 0, '', '')
GO
-- Headquarters has sensors (cleodeFlags bit 1: release an empty booked room after cleodeLiberation minutes),
-- alarm mails to facilities (Param1 2), a domotic server (1) and general lighting from 07:00 to 20:00.
INSERT INTO Batiments([bookingElt],[name],[IPX800URL],[IPX800User],[IPX800Password],[cleodeFlags],[cleodeLiberation],[cleodeEventDuration1],[domoticServerID],[capteurLumDays],[capteurLumStart],[capteurLumEnd],[Param1])
VALUES (1, 'Headquarters', 'http://127.0.0.1:8080/ipx', 'admin', 'A007384476EAF191AD9809F826659B18', 2, 10, 15, 1, 0, 420, 1200, '1,Reserved by sensor¤2,facilities@example.org')
GO
INSERT INTO floors([batId],[name],[planName],[planName2],[planMask]) VALUES (1, 'Ground floor', 'ground.png', '', '')
GO
INSERT INTO floors([batId],[name],[planName],[planName2],[planMask]) VALUES (1, 'First floor', 'first.png', '', '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[idCapteur],[idCapteurLum],[Param1])
VALUES (1, 1, 'Lovelace', 'Lovelace room', 'Lovelace', 0, 1, '', 2, 8, 1, 2, '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[idCapteur],[Param1])
VALUES (1, 1, 'Turing', 'Turing room', 'Turing', 0, 1, '', 2, 12, 3, '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[Param1])
VALUES (1, 1, 'Hopper', 'Hopper room', 'Hopper', 0, 2, '', 2, 20, '')
GO
-- The IPX800 board drives the general lighting (Flags1 bit 0) on output 1 (Flags2).
INSERT INTO IPX800([batimentId],[name],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4],[Param5],[output1]) VALUES (1, 'ipx-ground', 'lights', 1, 1, '', '', '', '', '', 0)
GO
-- Sensors: Lovelace's motion sensor (ctype 0, a badge: flags bit 1) and its status light (Zigbee, ctype 1);
-- Turing's presence contact on input 1 of the IPX800 board (ctype 21).
INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[bat],[occupancy],[Param1],[Param2],[Param3],[Param4],[Param5],[flags],[ctype],[ipx800ID],[ipx800Port])
VALUES ('00-0D-6F-01', 'Lovelace motion', 1, 1, 80, 0, '', '', '', '', '', 2, 0, 0, 0)
GO
INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[bat],[occupancy],[Param1],[Param2],[Param3],[Param4],[Param5],[flags],[ctype],[ipx800ID],[ipx800Port])
VALUES ('00-0D-6F-02', 'Lovelace light', 1, 1, 80, 0, '', '', '', '', '', 0, 1, 0, 0)
GO
INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[bat],[occupancy],[Param1],[Param2],[Param3],[Param4],[Param5],[flags],[ctype],[ipx800ID],[ipx800Port])
VALUES ('ipx-1-in-1', 'Turing contact', 1, 2, 0, 0, '', '', '', '', '', 2, 21, 1, 1)
GO
-- An Exchange element (mode 1) signed in as svc@example.org (password svcpw), impersonating "mail:" rooms
-- (Flags1 bit 8), with a building of three rooms: a room mailbox, a public folder by name, a folder by id.
-- Tower books Everest for 15 minutes when its motion sensor reports presence, and ends its meeting after 10
-- minutes empty (cleodeFlags bit 1).
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[nbreJours2],[url],[user],[password],[btimezoneStd],[Param1])
VALUES (1, 1, 0, 256, 'exchange.xml', 2, 7, 0, 'https://127.0.0.1/EWS/Exchange.asmx', 'svc@example.org', '276B1F6E207E517A774803FFD0DA5E0C', '', '')
GO
INSERT INTO Batiments([bookingElt],[name],[cleodeFlags],[cleodeLiberation],[cleodeEventDuration1],[domoticServerID],[Param1]) VALUES (2, 'Tower', 2, 10, 15, 0, '1,Reserved by sensor')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[idCapteur],[Param1])
VALUES (2, 1, 'Everest', 'Everest', 'mail:everest@example.org', 0, 0, '', 2, 10, 4, '')
GO
INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[bat],[occupancy],[Param1],[Param2],[Param3],[Param4],[Param5],[flags],[ctype],[ipx800ID],[ipx800Port])
VALUES ('00-0D-6F-04', 'Everest motion', 2, 4, 80, 0, '', '', '', '', '', 2, 0, 0, 0)
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[Param1])
VALUES (2, 1, 'Board', 'Board room', 'Board', 0, 0, '', 2, 16, '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[Param1])
VALUES (2, 1, 'Annex', 'Annex', 'ID:public/Annex', 0, 0, '', 2, 4, '')
GO
-- A Google element (mode 0); its url is the stored refresh token. Building "Garden": rooms named like their calendars.
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[nbreJours2],[url],[btimezoneStd],[Param1])
VALUES (1, 0, 0, 0, 'google.xml', 2, 7, 0, '1//example-refresh-token', '', '')
GO
INSERT INTO Batiments([bookingElt],[name],[cleodeFlags],[domoticServerID],[Param1]) VALUES (3, 'Garden', 0, 0, '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[floorID],[floorIDs],[nbreJour],[capacity],[Param1])
VALUES (3, 1, 'Orchard', 'Orchard', 'Orchard', 0, 0, '', 2, 6, '')
GO
-- A GRR element (mode 4): its url is the ODBC connection string of the GRR database (MariaDB).
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[url],[btimezoneStd],[Param1])
VALUES (1, 4, 0, 0, 'grr.xml', 2, 7, 'Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=grr;User=grr;Password=grr;', '', '')
GO
INSERT INTO Batiments([bookingElt],[name],[Param1]) VALUES (4, 'Library', '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[nbreJour],[Param1]) VALUES (4, 1, 'Reading Room', 'Reading room', '', 0, 2, '')
GO
-- An iCal element (mode 5) reading a feed of the web stand-in, and a Requea element (mode 2).
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[url],[btimezoneStd],[Param1])
VALUES (1, 5, 0, 0, 'ical.xml', 2, 7, 'http://127.0.0.1:8090/ical/lab.ics', '', '')
GO
INSERT INTO Batiments([bookingElt],[name],[Param1]) VALUES (5, 'Lab', '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[nbreJour],[Param1]) VALUES (5, 1, 'Lab', 'Lab', '', 0, 2, '')
GO
INSERT INTO TVTRoomBookingElts([level],[mode],[flags],[Flags1],[filename],[nbreJours],[nbreJours1],[url],[user],[password],[btimezoneStd],[Param1])
VALUES (1, 2, 0, 0, 'requea.xml', 2, 7, 'http://127.0.0.1:8090/requea', 'requea', 'requea', '', '')
GO
INSERT INTO Batiments([bookingElt],[name],[Param1]) VALUES (6, 'Hall', '')
GO
INSERT INTO rooms([site],[level],[name],[signageName],[calendarName],[Flags1],[nbreJour],[Param1]) VALUES (6, 1, 'Hall', 'Hall', '', 0, 2, '')
GO
