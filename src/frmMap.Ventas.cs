/*
 * Sales, sales-notice and order-notice views of the map window: each loader queries SQL Server
 * through the shared `con` connection and binds the result to a DataGrid, and each filter or date
 * handler then calls DibujarMarcasEnElMapa. The seller text handlers set the `_sw_filtro_*` flags
 * that the loaders read, so a flag must be set before its loader runs. Picking a sale centres the
 * map on it, places a marker and fills the invoice and payment panels, then shows the change
 * between their totals. Every query opens `con` only if it is closed and closes it afterwards. The
 * seller search panel opens with the numeric-keypad `*` and passes the chosen seller number back
 * into the filter box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Maps.MapControl.WPF;
using System.Windows.Media.Animation;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Input;

namespace MapView___MeldaZa
{
    public partial class frmMap : System.Windows.Window
    {
        /// <summary>
        /// Reacts to the order-notice seller box, not to the control the handler's name suggests.
        /// Blank or whitespace-only text turns the filter off. Any other text turns it on and looks
        /// up the seller's description. Both paths end by reloading the order notices and redrawing
        /// the marks. Each keystroke runs one full reload.
        /// </summary>
        private void txt_cobrador2P_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Trim makes a box holding only spaces count as empty, so no filter is applied for it.
            if (txt_vendedor_notificacion_pedido.Text.Trim() == "") 
            {
                _sw_filtro_vendedor_notificacion_pedido = false;
                lbl_desvendedor_notificacion_pedido2P.Content = "";
                CargarNotificacionesPedidos();
                DibujarMarcasEnElMapa();
            }
            else  
            {
                // The flag is set before the description lookup. If that lookup throws, the
                // notices are still reloaded with the filter on.
                _sw_filtro_vendedor_notificacion_pedido = true;
                try
                {
                    lbl_desvendedor_notificacion_pedido2P.Content = ConsultarDescripcionVendedor(txt_vendedor_notificacion_pedido.Text);    
                    CargarNotificacionesPedidos();                  
                    DibujarMarcasEnElMapa();
                }
                catch (Exception)
                {

                    // The lookup failed, so the stale description is cleared. The reload still
                    // runs, so the map matches the new filter text.
                    lbl_desvendedor_notificacion_pedido2P.Content = "";
                    CargarNotificacionesPedidos();
                    DibujarMarcasEnElMapa();
                }
                
            }
        }

        /// <summary>
        /// Returns DESVENDEDOR for the given seller number. ExecuteScalar gives null when no row
        /// matches and DBNull for a NULL column. Convert.ToString turns both into an empty string,
        /// so an unknown number leaves the label blank. An exception is not raised for an unknown
        /// number.
        /// </summary>
        private string ConsultarDescripcionVendedor(string numVendedor)
        {
            SqlCommand cmdVendedor = new SqlCommand("SELECT DESVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = @vendedor", con);
            cmdVendedor.Parameters.AddWithValue("@vendedor", numVendedor);
            // The connection is shared by the whole window, so it is opened only when closed.
            // Opening a connection that is already open would throw.
            if (con.State == ConnectionState.Closed)
            {
                con.Open();
            }
            try
            {
                return Convert.ToString(cmdVendedor.ExecuteScalar());
            }
            finally
            {
                // The finally block closes the connection even when the query throws. It also
                // closes it when it was already open before this call.
                con.Close();
            }
        }

        /// <summary>
        /// Either date picker reloads the sales list and then redraws the marks, so the map follows
        /// the new range.
        /// </summary>
        private void dt_desde_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarVentas();
            DibujarMarcasEnElMapa();
        }

        private void dt_hasta_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarVentas();
            DibujarMarcasEnElMapa();
        }
        /// <summary>
        /// Both pickers start at the current moment. CargarVentas keeps only the date part of each,
        /// so the time of day plays no part in the range.
        /// </summary>
        private void PreparacionesVentas()
        {
            dt_desde.SelectedDate = DateTime.Now;
            dt_hasta.SelectedDate = DateTime.Now;
            dgv_ventas.ItemsSource = null;
        }
        /// <summary>
        /// Fills dgv_ventas with the sales that have coordinates inside the picked date range,
        /// filtered by seller when `_sw_filtro_vendedor_venta` is set. It then shows the row count
        /// and the refresh time. The first label reads "Conectando a BD." until the end, or shows
        /// the error text if building or opening fails. Query errors show a message box and leave
        /// the grid as it was.
        /// </summary>
        private void CargarVentas()
        {
            lbl_cant_mar_ventas.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = con;

                SqlCommand cmd2 = new SqlCommand();
                cmd2.CommandType = CommandType.Text;
                cmd2.Connection = con;

                // The flag comes from txt_vendedor_venta_TextChanged. When it is on, the seller
                // number is matched against VENDEDOR inside the query, so an unknown number
                // returns no rows.
                if (!_sw_filtro_vendedor_venta)
                {
                    cmd.CommandText = "SELECT count(NUMVENTA) FROM VENTAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL";
                    cmd2.CommandText = "SELECT MAX(CB.CODVENTA) AS CODVENTA, CB.NUMVENTA as NUMVENTA, MAX(CB.CODVENDEDOR) AS CODVENDEDOR, max(cl.codcliente) as codcliente, max(RTRIM(LTRIM(CL.APELLIDO)) + ' ' + RTRIM(LTRIM(CL.NOMBRE))) AS CLIENTE, MAX(CB.FECGRA) AS FECHAVENTA, replace(SUBSTRING( MAX(CB.GPS_LATITUD),1,1) + '0' + SUBSTRING( MAX(CB.GPS_LATITUD),2,LEN( MAX(CB.GPS_LATITUD))),'.',',') AS GPS_LATITUD,  replace(SUBSTRING( MAX(CB.GPS_LONGITUD),1,1) + '0' + SUBSTRING( MAX(CB.GPS_LONGITUD),2,LEN( MAX(CB.GPS_LONGITUD))),'.',',') AS GPS_LONGITUD FROM VENTAS CB JOIN CLIENTES CL ON CB.CODCLIENTE = CL.CODCLIENTE WHERE CB.FECHAVENTA >= @1 AND CB.FECHAVENTA <= @2 AND CB.GPS_LATITUD IS NOT NULL AND CB.GPS_LONGITUD IS NOT NULL GROUP BY CB.codventa, CB.NUMVENTA, CL.NOMBRE, CL.APELLIDO, CB.FECGRA ORDER BY CB.FECGRA ";
                }
                else
                {
                    cmd.CommandText = "SELECT count(NUMVENTA) FROM VENTAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL AND CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = @vendedor) ";
                    cmd.Parameters.AddWithValue("@vendedor", txt_vendedor_venta.Text.Trim());
                    cmd2.CommandText = "SELECT MAX(CB.CODVENTA) AS CODVENTA, CB.NUMVENTA as NUMVENTA, MAX(CB.CODVENDEDOR) AS CODVENDEDOR, max(cl.codcliente) as codcliente, max(RTRIM(LTRIM(CL.APELLIDO)) + ' ' + RTRIM(LTRIM(CL.NOMBRE))) AS CLIENTE, MAX(CB.FECGRA) AS FECHAVENTA, replace(SUBSTRING( MAX(CB.GPS_LATITUD),1,1) + '0' + SUBSTRING( MAX(CB.GPS_LATITUD),2,LEN( MAX(CB.GPS_LATITUD))),'.',',') AS GPS_LATITUD,  replace(SUBSTRING( MAX(CB.GPS_LONGITUD),1,1) + '0' + SUBSTRING( MAX(CB.GPS_LONGITUD),2,LEN( MAX(CB.GPS_LONGITUD))),'.',',') AS GPS_LONGITUD FROM VENTAS CB JOIN CLIENTES CL ON CB.CODCLIENTE = CL.CODCLIENTE WHERE CB.FECHAVENTA >= @1 AND CB.FECHAVENTA <= @2 AND CB.GPS_LATITUD IS NOT NULL AND CB.GPS_LONGITUD IS NOT NULL AND CB.CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = @vendedor) GROUP BY CB.codventa, CB.NUMVENTA, CL.NOMBRE, CL.APELLIDO, CB.FECGRA ORDER BY CB.FECGRA ";
                    cmd2.Parameters.AddWithValue("@vendedor", txt_vendedor_venta.Text.Trim());
                }
                // The dates go as parameters, whatever the culture's format. The "hasta" bound
                // is that day at 23:59:59, so sales from the whole last day are included.
                cmd2.Parameters.AddWithValue("@1", (object)dt_desde.SelectedDate?.Date ?? DBNull.Value);
                cmd2.Parameters.AddWithValue("@2", (object)dt_hasta.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value);


                // A closed connection is opened here. If the open fails, control goes to the outer
                // catch, which sets the error label.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                try
                {
                    // The reader only checks whether any row exists. It must be closed before the
                    // adapter runs the same command again on this connection. A connection allows
                    // one open reader at a time by default.
                    SqlDataReader dr = cmd2.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd2);
                        // Fill runs the query a second time. Because the connection is already
                        // open, Fill leaves it open for the Close call below.
                        da.Fill(dt);

                        dgv_ventas.ItemsSource = dt.DefaultView;
                    }
                    else
                    {
                        dr.Close();
                        // With no rows the grid is cleared rather than bound to an empty table.
                        dgv_ventas.ItemsSource = null;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Exception al ejecutar consultas de la BD: " + e, "Error", MessageBoxButton.OK);
                }
                // The close happens after the inner catch, so it runs whether the query succeeded
                // or failed.
                con.Close();
                // The count is taken from the grid, so it is 0 when ItemsSource was set to null.
                lbl_cant_mar_ventas.Content = dgv_ventas.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception)
            {
                // Reached when building the commands, opening the connection, or updating the
                // labels throws. The grid keeps its previous contents.
                lbl_cant_mar_ventas.Content = "Error al conectar BD.";
            }
        }

        /// <summary>
        /// For the selected sale, this shows the right panel if auto-show is checked and switches
        /// to the sale tabs. It centres the map, lists the invoices and payment types with their
        /// totals, and computes the change. Each step reads the selected row again through
        /// SelectedIndex. Any exception not caught inside is shown in a final message box.
        /// </summary>
        private void dgv_ventas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedIndex is -1 when the selection is cleared, for example when the grid is
                // rebound. In that case nothing is done.
                if (dgv_ventas.SelectedIndex != -1)
                {
                    // The panel-show handler is called directly with null arguments, so it must
                    // not use its sender or event arguments.
                    if (Panel_der.Visibility == System.Windows.Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }
                    _tabdetalles.SelectedItem = _tabVenta;
                    _tabVentaC.SelectedItem = _subTabVenta;
                    lbl_clientecobro.Text = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[4].ToString();
                    // ItemArray indexes follow the column order of the sales SELECT: 0 CODVENTA, 1
                    // NUMVENTA, 4 CLIENTE, 5 FECHAVENTA, 6 GPS_LATITUD, 7 GPS_LONGITUD. Changing that
                    // SELECT moves every index used in this handler.
                    object sLatitud = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[6];
                    // The map is moved only when both coordinates are non-empty. An empty GPS text
                    // skips the centring and marker but still loads the invoices and payments.
                    if (sLatitud.ToString() != "")
                    {
                        object sLongitud = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[7];
                        if (sLongitud.ToString() != "")
                        {
                            Location Pos_Inicial = new Location();
                            // The coordinate text was rewritten with ',' by the sales query. This
                            // conversion therefore depends on the current culture accepting ',' as
                            // the decimal separator, and it throws otherwise.
                            Pos_Inicial.Latitude = Convert.ToDouble(sLatitud);
                            Pos_Inicial.Longitude = Convert.ToDouble(sLongitud);
                            myMap.Center = Pos_Inicial;
                            // Zoom level 20 is a close street view centred on the sale.
                            myMap.ZoomLevel = 20;
                            // The previous highlight mark is removed before the new "SUPER_VENTA"
                            // mark is placed, so only one sale is highlighted at a time.
                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_VENTA", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim(), Pos_Inicial, 0);
                            // The mouse pointer is moved near the map's centre on the screen,
                            // where the map was just centred.
                            MoverCursorAlCentroDelMapa();
                        }
                    }
                    // This sum is later compared with the payments total to compute the change.
                    int total_factura = 0;
                    // Earlier rows are cleared first, so the panel shows only the currently
                    // selected sale.
                    sp_factura_cobro.Children.Clear();
                        SqlCommand cmd = new SqlCommand();
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "SELECT V.NUMVENTA, F.CODNUMEROCUOTA, F.IMPORTE FROM FACTURAAFECTADA F JOIN VENTAS V ON V.CODVENTA = F.CODVENTA WHERE F.CODVENTA = @codventa";
                        // The invoices are those of the selected sale, by its CODVENTA. The
                        // payments below still use CODVENTA as the collection code.
                        cmd.Parameters.AddWithValue("@codventa", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[0]);
                        cmd.Connection = con;

                        if (con.State == ConnectionState.Closed)
                        {
                            con.Open();
                        }
                        try
                        {
                            // The same probe-then-fill pattern as CargarVentas is used. The reader
                            // is closed before the adapter runs the command again.
                            SqlDataReader dr = cmd.ExecuteReader();
                            DataTable dt = new DataTable();

                            if (dr.HasRows)
                            {
                                dr.Close();
                                SqlDataAdapter da = new SqlDataAdapter(cmd);
                                da.Fill(dt);

                                foreach (DataRow row in dt.Rows)
                                {
                                    StackPanel child = new StackPanel();
                                    child.Orientation = Orientation.Horizontal;
                                    TextBlock text1 = new TextBlock();
                                    text1.Text = row[0].ToString().Trim();
                                    text1.Width = 100;
                                    text1.Foreground = new SolidColorBrush(Colors.White);
                                    TextBlock text2 = new TextBlock();
                                    text2.Text = row[1].ToString().Trim();
                                    text2.Width = 50;
                                    text2.Foreground = new SolidColorBrush(Colors.White);
                                    TextBlock text3 = new TextBlock();
                                    // The amount text loses a ",00000" fraction and goes through
                                    // Ponerpuntos for display. For example, "150000,00000" becomes
                                    // "150000" before formatting. An amount with any other
                                    // fraction keeps its comma, and Convert.ToInt32 below throws,
                                    // which the inner catch reports.
                                    text3.Text = row[2].ToString().Trim().Replace(",00000", "");
                                    text3.Text = Ponerpuntos(text3.Text);
                                    text3.Width = 125;
                                    text3.TextAlignment = TextAlignment.Right;
                                    text3.Foreground = new SolidColorBrush(Colors.White);
                                    child.Children.Add(text1);
                                    child.Children.Add(text2);
                                    child.Children.Add(text3);
                                    sp_factura_cobro.Children.Add(child);
                                    // Dots are removed so the formatted text parses back to an
                                    // integer. A value outside the Int32 range makes
                                    // Convert.ToInt32 throw.
                                    total_factura += Convert.ToInt32(text3.Text.Replace(".", ""));
                                }
                                lbl_total_factura_cobro.Text = Ponerpuntos(total_factura.ToString());
                            }
                            else
                            {
                                // A sale with no invoice rows shows this red message and an empty
                                // total. The empty total becomes "0" before the change is
                                // computed.
                                dr.Close();
                                sp_factura_cobro.Children.Clear();
                                lbl_total_factura_cobro.Text = "";
                                StackPanel child = new StackPanel();
                                child.Orientation = Orientation.Horizontal;
                                TextBlock text1 = new TextBlock();
                                text1.Text = "OCURRIÓ UN ERROR AL CONSULTAR LAS FACTURAS";
                                text1.TextWrapping = TextWrapping.Wrap;
                                text1.Foreground = new SolidColorBrush(Colors.DarkRed);
                                child.Children.Add(text1);
                                sp_factura_cobro.Children.Add(child);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
                        }
                        // The connection is closed here even though the invoice step failed or
                        // succeeded. The payment query below reopens it.
                        con.Close();
                    sp_formapago_cobro.Children.Clear();
                    int total_formapago = 0;
                    SqlCommand cmd2 = new SqlCommand();
                    cmd2.CommandType = CommandType.Text;
                    // Payments are matched by NUMVENTA as the receipt number and by CODVENTA as
                    // the collection code. Both are taken from the selected row.
                    cmd2.CommandText = "SELECT CODFORCOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @comprobante AND CODCOBRANZA = @codcobranza ";
                    cmd2.Parameters.AddWithValue("@comprobante", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim());
                    cmd2.Parameters.AddWithValue("@codcobranza", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[0]);
                    cmd2.Connection = con;

                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    try
                    {
                        SqlDataReader dr = cmd2.ExecuteReader();
                        DataTable dt = new DataTable();

                        if (dr.HasRows)
                        {
                            dr.Close();
                            SqlDataAdapter da = new SqlDataAdapter(cmd2);
                            da.Fill(dt);

                            // Every row returned by the probe query adds one line: a payment type
                            // description and its amount.
                            foreach (DataRow row in dt.Rows)
                            {
                                StackPanel child = new StackPanel();
                                child.Orientation = Orientation.Horizontal;
                                TextBlock text1 = new TextBlock();
                                // cmd2 is reused for two lookups per row, and Parameters.Clear
                                // removes the previous set. After the clear, only @codforcobro is
                                // added for the description query. The amount query then adds
                                // @comprobante and @codcobranza again next to it. The table is
                                // already filled, so changing cmd2 does not affect the loop.
                                cmd2.Parameters.Clear();
                                cmd2.CommandText = "SELECT DESFORCOBRO FROM TIPOFORMACOBRO WHERE CODFORCOBRO = @codforcobro ";
                                cmd2.Parameters.AddWithValue("@codforcobro", row[0]);
                                // A missing description makes ExecuteScalar return null, and
                                // ToString then throws. The inner catch reports that as a message
                                // box.
                                text1.Text = cmd2.ExecuteScalar().ToString().Trim();
                                text1.Width = 100;
                                text1.Foreground = new SolidColorBrush(Colors.White);
                                TextBlock text2 = new TextBlock();
                                // The amount is looked up by receipt, collection code and payment
                                // type, the same rows that listed the payment types above.
                                cmd2.CommandText = "SELECT IMPORTECOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @comprobante AND CODCOBRANZA = @codcobranza AND CODFORCOBRO = @codforcobro ";
                                cmd2.Parameters.AddWithValue("@comprobante", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim());
                                cmd2.Parameters.AddWithValue("@codcobranza", (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[0]);
                                // ExecuteScalar takes the first row, so only one IMPORTECOBRO is
                                // shown for each payment type. The ",00000" fraction is stripped
                                // here the same way as for invoices.
                                text2.Text = cmd2.ExecuteScalar().ToString().Trim().Replace(",00000", "");
                                text2.Text = Ponerpuntos(text2.Text);
                                text2.Width = 175;
                                text2.TextAlignment = TextAlignment.Right;
                                text2.Foreground = new SolidColorBrush(Colors.White);
                                child.Children.Add(text1);
                                child.Children.Add(text2);
                                sp_formapago_cobro.Children.Add(child);
                                // The dots are removed again before parsing, as for the invoice
                                // total.
                                total_formapago += Convert.ToInt32(text2.Text.Replace(".", ""));
                            }
                            lbl_total_formapago_cobro.Text = Ponerpuntos(total_formapago.ToString());
                        }
                        else
                        {
                            dr.Close();
                            sp_formapago_cobro.Children.Clear();
                            lbl_total_formapago_cobro.Text = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
                    }
                    // The connection is closed after the payment step, whether it succeeded or
                    // failed.
                    con.Close();

                    // Client, number and date come from ItemArray indexes 4, 1 and 5 of the sales
                    // SELECT.
                    string h_venta = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                    object cliente = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[4];
                    object fecha = (dgv_ventas.Items[dgv_ventas.SelectedIndex] as DataRowView).Row.ItemArray[5];

                    lbl_clientecobro.Text = cliente.ToString();
                    lbl_nrocobro.Text = h_venta;
                    lbl_fechacobro.Text = fecha.ToString();

                    // An empty total, left when no rows were found, becomes "0" so the subtraction
                    // below can parse it.
                    if (lbl_total_formapago_cobro.Text == ""){ lbl_total_formapago_cobro.Text = "0"; }
                    if (lbl_total_factura_cobro.Text == ""){ lbl_total_factura_cobro.Text = "0"; }
                    // The change is payments minus invoices. For example, "200.000" minus
                    // "150.000" gives 50000, which is formatted again by Ponerpuntos.
                    lbl_vueltocobro.Text = Ponerpuntos((Convert.ToInt32(lbl_total_formapago_cobro.Text.Replace(".", "")) - Convert.ToInt32(lbl_total_factura_cobro.Text.Replace(".", ""))).ToString());
                    // The "Gs " prefix is added only after the subtraction. If it were added
                    // earlier, the Convert.ToInt32 calls above would fail on it.
                    lbl_total_factura_cobro.Text = "Gs " + lbl_total_factura_cobro.Text;
                    lbl_total_formapago_cobro.Text = "Gs " + lbl_total_formapago_cobro.Text;
                    lbl_vueltocobro.Text = "Gs " + lbl_vueltocobro.Text;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("El mensaje de error:\r\n" + ex.ToString(), "Error");
            }
        }

        /// <summary>
        /// Copies NUMVENDEDOR (column 1 of the search grid) into the sales seller box. That raises
        /// its TextChanged and reloads the filtered sales. The search panel is then cleared and
        /// hidden.
        /// </summary>
        private void LlevarVendedorVenta()
        {
            if (dgv_buscar_vendedor_venta.SelectedIndex != -1)
            {
                txt_vendedor_venta.Text = (dgv_buscar_vendedor_venta.Items[dgv_buscar_vendedor_venta.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscar_vendedor_venta.Text = "";
                sp_buscar_vendedor_venta.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enter accepts the highlighted seller. Escape cancels the search and gives focus back to
        /// the seller box without changing it.
        /// </summary>
        private void txt_buscar_vendedor_venta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LlevarVendedorVenta();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscar_vendedor_venta.Text = "";
                sp_buscar_vendedor_venta.Visibility = Visibility.Collapsed;
                txt_vendedor_venta.Focus();
            }
        }

        /// <summary>
        /// Same pattern as the order-notice handler, applied to sales. Blank text clears
        /// `_sw_filtro_vendedor_venta`, and any other text sets it. Both paths reload the sales and
        /// redraw the map. Each keystroke triggers a full reload.
        /// </summary>
        private void txt_vendedor_venta_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txt_vendedor_venta.Text.Trim() == "")
            {
                _sw_filtro_vendedor_venta = false;
                lbl_desvendedor_venta.Content = "";
                CargarVentas();
                DibujarMarcasEnElMapa();
            }
            else
            {
                // As with notices, the flag is on before the lookup, and a failed lookup still
                // reloads with the filter set.
                _sw_filtro_vendedor_venta = true;
                try
                {
                    lbl_desvendedor_venta.Content = ConsultarDescripcionVendedor(txt_vendedor_venta.Text);
                    CargarVentas();
                    DibujarMarcasEnElMapa();
                    
                }
                catch (Exception)
                {
                    
                    lbl_desvendedor_venta.Content = "";
                    CargarVentas();
                    DibujarMarcasEnElMapa();
                }
            }
        }

        /// <summary>
        /// A double-click on a search row accepts that seller, like Enter.
        /// </summary>
        private void dgv_buscar_vendedor_venta_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscar_vendedor_venta.SelectedIndex != -1)
            {
                LlevarVendedorVenta();
            }
        }

        /// <summary>
        /// Selecting a row writes its seller number into the search box. That raises the box's
        /// TextChanged event.
        /// </summary>
        private void dgv_buscar_vendedor_venta_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscar_vendedor_venta.SelectedIndex != -1)
            {
                txt_buscar_vendedor_venta.Text = (dgv_buscar_vendedor_venta.Items[dgv_buscar_vendedor_venta.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// Clicking this text closes the seller search panel without choosing a seller.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscar_vendedor_venta.Text = "";
            sp_buscar_vendedor_venta.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Enter hands the choice to LlevarCobrador.
        /// </summary>
        private void txt_buscarcobrador_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LlevarCobrador();
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes the collector search that Enter uses and returns to its field.
                txt_buscarcobradorC.Text = "";
                sp_buscarcobradorC.Visibility = Visibility.Collapsed;
                txt_cobradorC.Focus();
            }
        }

        /// <summary>
        /// The numeric-keypad `*` key opens the collector search panel and moves focus to its
        /// search box.
        /// </summary>
        private void txt_cobrador_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true; //para que no entre el *
                sp_buscarcobradorC.Visibility = Visibility.Visible;
                txt_buscarcobradorC.Focus();
            }
        }

        /// <summary>
        /// Same `*` shortcut as above, but it opens the sales seller search panel.
        /// </summary>
        private void txt_cobrador_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true; //para que no entre el *
                sp_buscar_vendedor_venta.Visibility = Visibility.Visible;
                txt_buscar_vendedor_venta.Focus();
            }
        }

        /// <summary>
        /// An empty search lists every seller through MisFunciones.ExtraerTabla. Otherwise it lists
        /// sellers whose number or description contains the text. For example, "12" matches both
        /// "120" and "A12". The adapter opens and closes the connection itself when the connection
        /// is closed.
        /// </summary>
        private void BuscaVendedor_Venta(object sender, TextChangedEventArgs e)
        {
            if (txt_buscar_vendedor_venta.Text.Trim() == "")
            {
                dgv_buscar_vendedor_venta.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR").DefaultView;
            }
            else
            {
                try
                {
                    SqlCommand cmdBuscar = new SqlCommand("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR where numvendedor like @buscar or DESVENDEDOR like @buscar", con);
                    cmdBuscar.Parameters.AddWithValue("@buscar", "%" + txt_buscar_vendedor_venta.Text.Trim() + "%");
                    DataTable tablaVendedores = new DataTable();
                    SqlDataAdapter daBuscar = new SqlDataAdapter(cmdBuscar);
                    daBuscar.Fill(tablaVendedores);
                    dgv_buscar_vendedor_venta.ItemsSource = tablaVendedores.DefaultView;
                }
                catch (Exception)
                {
                    // If the search fails, the grid is emptied rather than left with stale
                    // results.
                    dgv_buscar_vendedor_venta.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// Either notice date picker reloads the sales notices and then redraws the marks.
        /// </summary>
        private void dt_desde2_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesVentas();
            DibujarMarcasEnElMapa();
        }

        private void dt_hasta2_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesVentas();
            DibujarMarcasEnElMapa();
        }
        /// <summary>
        /// Both notice pickers start at the current moment. CargarNotificacionesVentas keeps only
        /// the date part.
        /// </summary>
        private void PreparacionesNotificacionesVentas()
        {
            dt_desdeNOTI.SelectedDate = DateTime.Now;
            dt_hastaNOTI.SelectedDate = DateTime.Now;
        }
        /// <summary>
        /// Fills dgv_notificaciones with sales notices whose FECGRA falls in the picked range. The
        /// notices are filtered by seller number when `_sw_filtro_vendedor_notificacion_venta` is
        /// set. Status labels, error handling and the connection open/close follow the same pattern
        /// as CargarVentas.
        /// </summary>
        private void CargarNotificacionesVentas()
        {
            lbl_cant_mar_notif_ventas.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.Connection = con;

                SqlCommand cmd2 = new SqlCommand();
                cmd2.CommandType = CommandType.Text;
                cmd2.Connection = con;

                // Both list queries return the seller, client and notice type by their numbers
                // rather than their internal codes. The columns are renamed with the CODxxx names.
                if (!_sw_filtro_vendedor_notificacion_venta)
                {
                    // The count query requires coordinates and has no date bounds. It therefore
                    // counts every notice with a GPS position for the seller filter, not only the
                    // rows in the grid.
                    cmd.CommandText = "SELECT count(codnotificacion) FROM notificacionventa WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL ";
                    cmd2.CommandText = @"SELECT N.codnotificacion as CODNOTIFICACION, V.numvendedor as CODVENDEDOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM notificacionventa N 
                    JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion 
                    JOIN vendedor V ON N.codvendedor = V.codvendedor 
                    JOIN clientes CL ON N.codcliente = CL.codcliente 
                    WHERE n.FECGRA >= @1 AND n.FECGRA <= @2";
                }
                else
                {
                    // The filtered count joins VENDEDOR by seller number, the same way the
                    // filtered list does.
                    cmd.CommandText = "SELECT count(N.codnotificacion) FROM notificacionventa N JOIN vendedor V ON N.codvendedor = V.codvendedor where V.numvendedor = @vendedor and N.GPS_LATITUD IS NOT NULL AND N.GPS_LONGITUD IS NOT NULL ";
                    cmd.Parameters.AddWithValue("@vendedor", txt_vendedor_notificacion_venta.Text.Trim());
                    cmd2.CommandText = "SELECT N.codnotificacion as CODNOTIFICACION, V.numvendedor as CODVENDEDOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM notificacionventa N JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion JOIN vendedor V ON N.codvendedor = V.codvendedor JOIN clientes CL ON N.codcliente = CL.codcliente where V.numvendedor = @vendedor and n.FECGRA >= @1 AND n.FECGRA <= @2";
                    cmd2.Parameters.AddWithValue("@vendedor", txt_vendedor_notificacion_venta.Text.Trim());
                }

                // The same date parameters as for sales are used, with the end day pushed to
                // 23:59:59.
                cmd2.Parameters.AddWithValue("@1", (object)dt_desdeNOTI.SelectedDate?.Date ?? DBNull.Value);
                cmd2.Parameters.AddWithValue("@2", (object)dt_hastaNOTI.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value);


                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                try
                {
                    // The reader only checks for rows. It is closed before the adapter runs the
                    // command again.
                    SqlDataReader dr = cmd2.ExecuteReader();
                    DataTable dt = new DataTable();

                    if (dr.HasRows)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(cmd2);
                        da.Fill(dt);

                        dgv_notificaciones.ItemsSource = dt.DefaultView;
                        

                        // The count runs only when the list had rows, and it reuses the connection
                        // that Fill left open. When the list is empty, the label is set to "0"
                        // instead.
                        lbl_cant_mar_3.Content = cmd.ExecuteScalar();

                    }
                    else
                    {
                        dr.Close();
                        dgv_notificaciones.ItemsSource = null;
                        lbl_cant_mar_3.Content = "0";
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Exception al ejecutar consultas de la BD: " + e, "Error", MessageBoxButton.OK);
                }
                con.Close();
                // This label shows the rows actually listed, while lbl_cant_mar_3 shows the
                // undated count from the count query.
                lbl_cant_mar_notif_ventas.Content = dgv_notificaciones.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception)
            {
                lbl_cant_mar_notif_ventas.Content = "Error al conectar BD.";
            }
        }
    }
}
