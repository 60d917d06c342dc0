-- Stand-in for the platform's database: only the schedule table that the tool patches.
CREATE TABLE tTaskSchedules (Id INTEGER PRIMARY KEY, ScheduleTime TEXT NOT NULL);
INSERT INTO tTaskSchedules (ScheduleTime) VALUES
  ('DailyLocal/Times=08:00:00,20:00:00'),
  ('WeeklyLocal/Days=Monday,Friday/Time=09:00:00'),
  ('Daily/Times=06:00:00'),
  ('Weekly/Days=Sunday/Time=12:00:00'),
  ('Monthly/Days=1,15/EndOfMonth=True/Time=03:00:00');
