-- Options of the everyWhere database (bufSX/bufVX, in order); option 10 is the public site the push notices go to.
INSERT INTO Options([optionS],[optionV]) VALUES
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('', 0),
  ('http://127.0.0.1:8090/nvs/service.asmx', 0)
GO
