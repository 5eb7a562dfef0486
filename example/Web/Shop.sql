-- The tables of the example entities (example/Shop/Shop.es) and a few rows.
CREATE TABLE [Customer] ([Id] INTEGER PRIMARY KEY, [Name] TEXT NOT NULL);
CREATE TABLE [Order] ([Id] INTEGER PRIMARY KEY, [CustomerId] INTEGER NOT NULL, [Product] TEXT NOT NULL, [Total] DECIMAL NOT NULL);

INSERT INTO [Customer] ([Id], [Name]) VALUES
  (1, 'Ada Lovelace'), (2, 'Alan Turing'), (3, 'Grace Hopper'), (4, 'Edsger Dijkstra'),
  (5, 'Donald Knuth'), (6, 'Barbara Liskov'), (7, 'John McCarthy'), (8, 'Niklaus Wirth'),
  (9, 'Frances Allen'), (10, 'Ken Thompson'), (11, 'Dennis Ritchie'), (12, 'Margaret Hamilton');

INSERT INTO [Order] ([Id], [CustomerId], [Product], [Total]) VALUES
  (1, 1, 'Difference engine', 120.50), (2, 1, 'Punched cards', 9.95), (3, 3, 'Compiler', 42.00);
