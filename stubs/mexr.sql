-- The SQL Server stand-in's database (tds.py): the store tables, the five MEXR staging tables and the
-- procedure Spartan_Mexr_Extract_Wrapper, which stages every row (@mode 0) or the changed ones (@mode 1).
CREATE TABLE CatClass (ClassCode TEXT PRIMARY KEY, Lvl INTEGER, Name TEXT, Changed INTEGER);
CREATE TABLE Dept (DeptCode TEXT PRIMARY KEY, Name TEXT, Changed INTEGER);
CREATE TABLE Item (Upc TEXT PRIMARY KEY, Description TEXT, DeptCode TEXT, ClassCode TEXT, Price TEXT, Cost TEXT, Changed INTEGER);
INSERT INTO CatClass VALUES ('3010', 30, 'Dairy', 1), ('3020', 30, 'Produce', 0), ('5011', 50, 'Milk', 0), ('5021', 50, 'Apples', 1);
INSERT INTO Dept VALUES ('10', 'Grocery', 0), ('20', 'Perishables', 1);
INSERT INTO Item VALUES ('041303001', 'Whole Milk 1 gal', '20', '5011', '3.49', '2.10', 1),
	('041303002', 'Gala Apples 3 lb', '20', '5021', '4.99', '3.05', 0), ('041303003', 'Paper Towels 6 ct', '10', '3020', '7.99', '5.20', 1);
CREATE TABLE Mexr_CatClass30_staging (RtnData TEXT, ClassName TEXT);
CREATE TABLE Mexr_CatClass50_staging (RtnData TEXT, ClassName TEXT);
CREATE TABLE Mexr_Dept_staging (RtnData TEXT, DeptName TEXT);
CREATE TABLE Mexr_Item_staging (RtnData TEXT, Description TEXT, DeptCode TEXT, ClassCode TEXT, Price TEXT);
CREATE TABLE Mexr_Cost_staging (RtnData TEXT, Cost TEXT);
CREATE TABLE Procedures (Name TEXT PRIMARY KEY, Body TEXT);
INSERT INTO Procedures VALUES ('Spartan_Mexr_Extract_Wrapper', '
	DELETE FROM Mexr_CatClass30_staging; DELETE FROM Mexr_CatClass50_staging; DELETE FROM Mexr_Dept_staging;
	DELETE FROM Mexr_Item_staging; DELETE FROM Mexr_Cost_staging;
	INSERT INTO Mexr_CatClass30_staging SELECT ClassCode, Name FROM CatClass WHERE Lvl = 30 AND (Changed = 1 OR @mode = 0);
	INSERT INTO Mexr_CatClass50_staging SELECT ClassCode, Name FROM CatClass WHERE Lvl = 50 AND (Changed = 1 OR @mode = 0);
	INSERT INTO Mexr_Dept_staging SELECT DeptCode, Name FROM Dept WHERE Changed = 1 OR @mode = 0;
	INSERT INTO Mexr_Item_staging SELECT Upc, Description, DeptCode, ClassCode, Price FROM Item WHERE Changed = 1 OR @mode = 0;
	INSERT INTO Mexr_Cost_staging SELECT Upc, Cost FROM Item WHERE Changed = 1 OR @mode = 0;
	SELECT ''Staged '' || (SELECT COUNT(*) FROM Mexr_CatClass30_staging) || '' classes, ''
		|| (SELECT COUNT(*) FROM Mexr_CatClass50_staging) || '' subclasses, '' || (SELECT COUNT(*) FROM Mexr_Dept_staging)
		|| '' departments, '' || (SELECT COUNT(*) FROM Mexr_Item_staging) || '' items and ''
		|| (SELECT COUNT(*) FROM Mexr_Cost_staging) || '' costs (mode '' || @mode || '')''');
