-- Schema of the stand-in Navision database: the four tables that OrderControl reads, with only
-- the columns that its queries use.
create table [EW$Købshoved] (
	Nummer text,
	Bilagstype integer,
	Leveringsnavn text,
	[Leveringsnavn 2] text,
	Leveringsadresse text,
	Leveringspostnr_ text,
	Leveringsby text,
	Leveringslandekode text
);

create table [EW$Købslinje] (
	Bilagsnr_ text,
	Bilagstype integer,
	Linjenr_ integer,
	[Type] integer,
	Nummer text,
	Beskrivelse text,
	Antal decimal,
	Købspris decimal
);

create table [EW$Vare] (
	Nummer text,
	Producent text
);

create table [EW$Varereference] (
	Varenr_ text,
	Varereferencetype integer,
	Varereferencetypenr_ text,
	Varereferencenr_ text,
	[Annuller stregkode] integer
);
