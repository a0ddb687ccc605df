CREATE TABLE IF NOT EXISTS documento_procesar (
    codigo_empresa text NOT NULL,
    ruta text NOT NULL,
    ano text,
    cadena_guiones text,
    PRIMARY KEY (codigo_empresa, ruta)
);
