-- The GRR database of the example (MariaDB): one area, one room, a booking every day at 10:00 UTC.
CREATE TABLE IF NOT EXISTS grr_area (id INT PRIMARY KEY, area_name VARCHAR(30));
CREATE TABLE IF NOT EXISTS grr_room (id INT PRIMARY KEY, area_id INT, room_name VARCHAR(60));
CREATE TABLE IF NOT EXISTS grr_type_area (id INT PRIMARY KEY AUTO_INCREMENT, type_letter CHAR(2));
CREATE TABLE IF NOT EXISTS grr_entry (id INT PRIMARY KEY AUTO_INCREMENT, start_time INT, end_time INT, room_id INT, name VARCHAR(80), description TEXT, type CHAR(2), create_by VARCHAR(100), timestamp TIMESTAMP DEFAULT CURRENT_TIMESTAMP);
DELETE FROM grr_area; DELETE FROM grr_room; DELETE FROM grr_type_area; DELETE FROM grr_entry;
INSERT INTO grr_area VALUES (1, 'Main library');
INSERT INTO grr_room VALUES (1, 1, 'reading room');
INSERT INTO grr_type_area (type_letter) VALUES ('A');
INSERT INTO grr_entry (start_time, end_time, room_id, name, description, type, create_by)
VALUES (UNIX_TIMESTAMP(UTC_DATE() + INTERVAL 10 HOUR), UNIX_TIMESTAMP(UTC_DATE() + INTERVAL 11 HOUR), 1, 'Study group', 'Chapter 3', 'A', 'Ada');
