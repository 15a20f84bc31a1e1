-- Test databases beside stubs/muestra.sql: one of version 4 (licences in the Licencia column) and one without Ahora_Licencias.
CREATE DATABASE IF NOT EXISTS ahora_v4;
CREATE USER IF NOT EXISTS 'prueba_v4'@'%' IDENTIFIED BY 'Prueba123';
CREATE USER IF NOT EXISTS 'prueba_v4'@'localhost' IDENTIFIED BY 'Prueba123';
GRANT ALL PRIVILEGES ON ahora_v4.* TO 'prueba_v4'@'%', 'prueba_v4'@'localhost';
CREATE TABLE IF NOT EXISTS ahora_v4.Ceesi_configuracion (Parametro VARCHAR(50), Valor VARCHAR(100));
CREATE TABLE IF NOT EXISTS ahora_v4.Ahora_Licencias (Licencia VARCHAR(50));
DELETE FROM ahora_v4.Ceesi_configuracion;
INSERT INTO ahora_v4.Ceesi_configuracion VALUES ('VERSION', '4.2.0');
DELETE FROM ahora_v4.Ahora_Licencias;
INSERT INTO ahora_v4.Ahora_Licencias VALUES ('V4-A'), ('V4-B'), ('V4-A');

CREATE DATABASE IF NOT EXISTS sin_licencias;
CREATE USER IF NOT EXISTS 'prueba_sin'@'%' IDENTIFIED BY 'Prueba123';
CREATE USER IF NOT EXISTS 'prueba_sin'@'localhost' IDENTIFIED BY 'Prueba123';
GRANT ALL PRIVILEGES ON sin_licencias.* TO 'prueba_sin'@'%', 'prueba_sin'@'localhost';
CREATE TABLE IF NOT EXISTS sin_licencias.Ceesi_configuracion (Parametro VARCHAR(50), Valor VARCHAR(100));
