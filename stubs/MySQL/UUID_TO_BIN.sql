-- Stand-in for MySQL 8's built-in UUID_TO_BIN, which MariaDB does not have. The server's MySQL user
-- tables (021 src/Model/MySQL/WorkflowServerUser.cs, WorkflowServerUserCredential.cs) call it with
-- one argument, the 32 hex digits of Guid.ToByteArray; like the built-in's one-argument form it turns
-- a 32-hex-digit or dashed UUID string into its 16 bytes in the given order (no swapping).
-- Created in the server's database on MariaDB:  mariadb -u USER -p DATABASE < stubs/MySQL/UUID_TO_BIN.sql
CREATE FUNCTION IF NOT EXISTS UUID_TO_BIN(uuid VARCHAR(36)) RETURNS BINARY(16) DETERMINISTIC
    RETURN UNHEX(REPLACE(uuid, '-', ''));
