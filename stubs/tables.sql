-- Stand-in for the mail server's own tables: only the three that the tool's SQL reads and writes,
-- with only the columns that it names. The real server owns and fills these.
CREATE SCHEMA IF NOT EXISTS settings;
CREATE SCHEMA IF NOT EXISTS users;
CREATE TABLE IF NOT EXISTS settings.settings (name varchar, value varchar);
CREATE TABLE IF NOT EXISTS users.users (usernumber integer, username varchar);
CREATE TABLE IF NOT EXISTS users.usersettings (usernumber integer, dataname varchar, datavalue varchar);
