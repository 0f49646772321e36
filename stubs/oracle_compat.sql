-- Oracle functions used by the CRM SQL that MariaDB 10.11 (sql_mode=ORACLE) lacks: TRUNC(date), TO_DATE(text, format).
SET sql_mode='ORACLE,NO_BACKSLASH_ESCAPES';
DROP FUNCTION IF EXISTS TRUNC;
DROP FUNCTION IF EXISTS TO_DATE;
DELIMITER //
CREATE FUNCTION TRUNC(d DATE) RETURN DATE DETERMINISTIC
AS
BEGIN
  RETURN CAST(CAST(d AS DATETIME) AS DATE);
END;
//
CREATE FUNCTION TO_DATE(s VARCHAR2, f VARCHAR2) RETURN DATE DETERMINISTIC
AS
  m VARCHAR2(200);
  r DATE;
BEGIN
  IF s IS NULL OR s = '' THEN
    RETURN NULL;
  END IF;
  m := UPPER(NVL(f, 'YYYY-MM-DD HH24:MI:SS'));
  m := REPLACE(m, 'YYYY', '%Y');
  m := REPLACE(m, 'YY', '%y');
  m := REPLACE(m, 'MONTH', '%M');
  m := REPLACE(m, 'MON', '%b');
  m := REPLACE(m, 'MM', '%m');
  m := REPLACE(m, 'DD', '%d');
  m := REPLACE(m, 'HH24', '%H');
  m := REPLACE(m, 'HH12', '%h');
  m := REPLACE(m, 'HH', '%h');
  m := REPLACE(m, 'MI', '%i');
  m := REPLACE(m, 'SS', '%s');
  m := REPLACE(m, 'AM', '%p');
  m := REPLACE(m, 'PM', '%p');
  r := STR_TO_DATE(s, m);
  IF r IS NULL THEN
    SIGNAL SQLSTATE '22007' SET MESSAGE_TEXT = 'ORA-01861: literal does not match format string';
  END IF;
  RETURN r;
END;
//
DELIMITER ;
