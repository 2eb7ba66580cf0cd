-- Stand-in for Oracle's server: the Oracle built-in that the reports call and PostgreSQL lacks.
CREATE FUNCTION NVL(anyelement, anyelement) RETURNS anyelement
    AS 'SELECT COALESCE($1, $2)' LANGUAGE SQL IMMUTABLE;
