-- The example's tables (example/data/Notes.aspx).
CREATE TABLE IF NOT EXISTS notes (text varchar(20) NOT NULL);
CREATE TABLE IF NOT EXISTS log (line varchar(100) NOT NULL);
