-- Stand-in for Oracle's server: the Oracle built-ins that the reports call and PostgreSQL lacks.
CREATE FUNCTION NVL(anyelement, anyelement) RETURNS anyelement
    AS 'SELECT COALESCE($1, $2)' LANGUAGE SQL IMMUTABLE;
-- Oracle's RPAD takes a number too.
CREATE FUNCTION RPAD(NUMERIC, INTEGER, TEXT DEFAULT ' ') RETURNS TEXT
    AS 'SELECT RPAD($1::TEXT, $2, $3)' LANGUAGE SQL IMMUTABLE;
