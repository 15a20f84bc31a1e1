-- Comprobaciones del análisis de salud: cada consulta devuelve Categoria, SubCategoria, Tipo, Detalles y Valor.
SELECT 'Comprobaciones del Servidor' AS Categoria, 'Servidor' AS SubCategoria, 'Características' AS Tipo,
       'Versión del servidor' AS Detalles, @@VERSION AS Valor;

SELECT 'Comprobaciones del Servidor' AS Categoria, 'Servidor' AS SubCategoria, 'Características' AS Tipo,
       'Fecha y hora del servidor' AS Detalles, CURRENT_TIMESTAMP AS Valor;

SELECT 'Comprobaciones de la Base de Datos' AS Categoria, 'Base de Datos' AS SubCategoria, 'Estructura' AS Tipo,
       'Tablas' AS Detalles, COUNT(*) AS Valor
FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE';

SELECT 'Comprobaciones de la Base de Datos' AS Categoria, 'Base de Datos' AS SubCategoria, 'Estructura' AS Tipo,
       'Vistas' AS Detalles, COUNT(*) AS Valor
FROM INFORMATION_SCHEMA.VIEWS;

SELECT 'Comprobaciones de la Base de Datos' AS Categoria, 'Base de Datos' AS SubCategoria, 'Estructura' AS Tipo,
       'Procedimientos y funciones' AS Detalles, COUNT(*) AS Valor
FROM INFORMATION_SCHEMA.ROUTINES;

SELECT 'Comprobaciones de la Base de Datos' AS Categoria, 'Base de Datos' AS SubCategoria, 'Integridad' AS Tipo,
       'Tablas sin clave primaria' AS Detalles, COUNT(*) AS Valor
FROM INFORMATION_SCHEMA.TABLES t
WHERE t.TABLE_TYPE = 'BASE TABLE'
  AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS c
                  WHERE c.TABLE_SCHEMA = t.TABLE_SCHEMA AND c.TABLE_NAME = t.TABLE_NAME
                    AND c.CONSTRAINT_TYPE = 'PRIMARY KEY');
