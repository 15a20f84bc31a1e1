-- Sample database for running ConexionBD by hand against the SQL Server stand-in (stubs/SqlServer).
-- Load with: stubs/mariadb.sh stubs/muestra.sql   (idempotent)
CREATE DATABASE IF NOT EXISTS ahora_demo CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'analista'@'%' IDENTIFIED BY 'Analista123';
CREATE USER IF NOT EXISTS 'analista'@'localhost' IDENTIFIED BY 'Analista123';
-- Privileges only on ahora_demo, so INFORMATION_SCHEMA shows only its tables.
GRANT ALL PRIVILEGES ON ahora_demo.* TO 'analista'@'%';
GRANT ALL PRIVILEGES ON ahora_demo.* TO 'analista'@'localhost';

USE ahora_demo;
CREATE TABLE IF NOT EXISTS Ceesi_configuracion (Parametro VARCHAR(50), Valor VARCHAR(100));
CREATE TABLE IF NOT EXISTS Ahora_Licencias (LicenseId VARCHAR(50), Licencia VARCHAR(50));
DELETE FROM Ceesi_configuracion;
INSERT INTO Ceesi_configuracion VALUES ('VERSION', '5.1.0');
DELETE FROM Ahora_Licencias;
INSERT INTO Ahora_Licencias VALUES ('DEMO-0001', 'Licencia 1'), ('DEMO-0002', 'Licencia 2');
