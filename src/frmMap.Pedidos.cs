/*
 * Loads GPS-tagged orders, sales and order notifications from SQL Server into the window's grids
 * for a chosen date range and an optional seller filter. It links grid selection to the map and
 * the detail tabs. Selecting an order or notification row centres the map on that row's
 * coordinates, replaces the last mark and fills the detail panes through more queries keyed on the
 * row's columns. Those columns are read by position, so the column order of each list query
 * matters. A seller picker, opened with the keypad asterisk, copies NUMVENDEDOR into the filter
 * boxes, and the loaders stamp lbl_ultima_act with the refresh time.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Maps.MapControl.WPF;
using System.Data.SqlClient;

namespace MapView___MeldaZa
{
    public partial class frmMap : Window
    {
        /// <summary>
        /// Fills dgv_pedidos with orders that have both GPS coordinates. It returns one row per
        /// distinct customer, seller, FECGRA and coordinate set, ordered by FECGRA, then customer,
        /// then seller; the MAX wrappers only pick a name for each group. Positions 0 to 6 are
        /// customer code, seller code, customer, seller, FECHA, latitude and longitude, and the
        /// selection handler and the line drawer read them by index.
        /// </summary>
        private void CargarPedidos2()
        {
            // @1 is a plain text marker, not a SQL parameter: it is replaced below with either
            // nothing or the seller condition before either query runs. The count query has no
            // date condition, so its label counts every geotagged order that passes the seller
            // filter.
            string sqlCOUNT = "SELECT count(NUMPRESUPUESTO) FROM PRESUPUESTOVENTAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL @1 ";
            string sqlLISTA = "SELECT P.CODCLIENTE, P.CODVENDEDOR, MAX(RTRIM(C.APELLIDO)) AS CLIENTE, MAX(RTRIM(V.DESVENDEDOR)) AS VENDEDOR, P.FECGRA as FECHA, P.GPS_LATITUD, P.GPS_LONGITUD FROM PRESUPUESTOVENTAS P JOIN CLIENTES C ON C.CODCLIENTE = P.CODCLIENTE JOIN VENDEDOR V ON V.CODVENDEDOR = P.CODVENDEDOR WHERE P.FECGRA >= @F1 AND P.FECGRA <= @F2 AND P.GPS_LATITUD IS NOT NULL AND P.GPS_LONGITUD IS NOT NULL @1 GROUP BY P.CODCLIENTE, P.CODVENDEDOR, P.FECGRA, P.GPS_LATITUD, P.GPS_LONGITUD ORDER BY P.FECGRA, P.CODCLIENTE, P.CODVENDEDOR ";
            // The range covers whole days: it runs from the picked start day at 00:00:00 to the
            // picked end day at 23:59:59, so the same day in both pickers returns that day's rows.
            // An empty picker becomes DBNull, and a SQL comparison with NULL matches no row, so
            // the list is then empty.
            SqlParameter[] fechas = { new SqlParameter("@F1", (object)dt_desde_pedidos.SelectedDate?.Date ?? DBNull.Value), new SqlParameter("@F2", (object)dt_hasta_pedidos.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value) };
            if (!_sw_filtro_vendedor_pedido)
            {
                sqlCOUNT = sqlCOUNT.Replace("@1", "");
                sqlLISTA = sqlLISTA.Replace("@1", "");
            }
            else
            {
                // The seller number is embedded as a quoted literal, with each single quote
                // doubled so the typed text stays inside it. The subquery maps NUMVENDEDOR to
                // CODVENDEDOR. The count query uses the unqualified column because it has no alias
                // P.
                sqlCOUNT = sqlCOUNT.Replace("@1", "AND CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedor_pedido.Text.Trim().Replace("'", "''") + "') ");
                sqlLISTA = sqlLISTA.Replace("@1", "AND P.CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedor_pedido.Text.Trim().Replace("'", "''") + "') ");
            }
            try
            {
                // A failing count only blanks this label. CargarVentas2 also writes
                // lbl_cant_mar_2P, so the label shows the count from whichever loader ran last.
                lbl_cant_mar_2P.Content = MisFunciones.ConsultarDatoRapido(sqlCOUNT);
            }
            catch (Exception e)
            {
                lbl_cant_mar_2P.Content = "";
            }
            try
            {
                // Only the list query takes the date parameters. On failure the grid is cleared
                // and the exception text is shown.
                dgv_pedidos.ItemsSource = MisFunciones.ExtraerTabla(sqlLISTA, fechas).DefaultView;
            }
            catch (Exception e)
            {
                dgv_pedidos.ItemsSource = null;
                MessageBox.Show("Exception al ejecutar consultas de la BD: " + e, "Error", MessageBoxButton.OK);
            }
            // This number comes from the grid, not from the count query, so it reflects the date
            // range and is 0 after a failed load.
            lbl_cant_mar_pedidos.Content = dgv_pedidos.Items.Count;
            lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Follows the same flow as CargarPedidos2 against VENTAS, driven by dt_desde, dt_hasta,
        /// _sw_filtro_vendedor_venta and txt_vendedor_venta, with the date column named FECHAVENTA.
        /// Column positions match the orders list, so latitude and longitude are again at indexes 5
        /// and 6.
        /// </summary>
        private void CargarVentas2()
        {
            string sqlCOUNT = "SELECT count(NUMVENTA) FROM VENTAS WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL @1 ";
            string sqlLISTA = "SELECT P.CODCLIENTE, P.CODVENDEDOR, MAX(RTRIM(C.APELLIDO)) AS CLIENTE, MAX(RTRIM(V.DESVENDEDOR)) AS VENDEDOR, P.FECGRA as FECHAVENTA, P.GPS_LATITUD, P.GPS_LONGITUD FROM VENTAS P JOIN CLIENTES C ON C.CODCLIENTE = P.CODCLIENTE JOIN VENDEDOR V ON V.CODVENDEDOR = P.CODVENDEDOR WHERE P.FECGRA >= @F1 AND P.FECGRA <= @F2 AND P.GPS_LATITUD IS NOT NULL AND P.GPS_LONGITUD IS NOT NULL @1 GROUP BY P.CODCLIENTE, P.CODVENDEDOR, P.FECGRA, P.GPS_LATITUD, P.GPS_LONGITUD ORDER BY P.FECGRA, P.CODCLIENTE, P.CODVENDEDOR ";
            SqlParameter[] fechas = { new SqlParameter("@F1", (object)dt_desde.SelectedDate?.Date ?? DBNull.Value), new SqlParameter("@F2", (object)dt_hasta.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value) };
            if (!_sw_filtro_vendedor_venta)
            {
                sqlCOUNT = sqlCOUNT.Replace("@1", "");
                sqlLISTA = sqlLISTA.Replace("@1", "");
            }
            else
            {
                sqlCOUNT = sqlCOUNT.Replace("@1", "AND CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedor_venta.Text.Trim().Replace("'", "''") + "') ");
                sqlLISTA = sqlLISTA.Replace("@1", "AND P.CODVENDEDOR = (SELECT CODVENDEDOR FROM VENDEDOR WHERE NUMVENDEDOR = '" + txt_vendedor_venta.Text.Trim().Replace("'", "''") + "') ");
            }
            try
            {
                lbl_cant_mar_2P.Content = MisFunciones.ConsultarDatoRapido(sqlCOUNT);
            }
            catch (Exception e)
            {
                lbl_cant_mar_2P.Content = "";
            }
            try
            {
                dgv_ventas.ItemsSource = MisFunciones.ExtraerTabla(sqlLISTA, fechas).DefaultView;
            }
            catch (Exception e)
            {
                // A failed sales query clears the grid with no message box, unlike the orders
                // loader.
                dgv_ventas.ItemsSource = null;
            }
            lbl_cant_mar_ventas.Content = dgv_ventas.Items.Count;
            lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Builds a lime-green polyline through every row of dgv_pedidos, reading latitude and
        /// longitude at the given ItemArray positions, and adds it to myMap alongside whatever is
        /// already there, so each call adds another line. Points follow the grid's current item
        /// order, which is the query's FECGRA order unless the grid has been re-sorted.
        /// </summary>
        private void TrazarLinea(DataGrid _dgv, int _lat, int _long)
        {
            MapPolyline l_linea = new MapPolyline();
            l_linea.Stroke = new SolidColorBrush(System.Windows.Media.Colors.LimeGreen);
            l_linea.StrokeThickness = 3;

            LocationCollection l_LocationCol = new LocationCollection();

            for (int i = 0; i <= dgv_pedidos.Items.Count - 1; i++)
            {
                object l_lat = (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[_lat];
                object l_long = (dgv_pedidos.Items[i] as DataRowView).Row.ItemArray[_long];

                l_LocationCol.Add(new Location(Convert.ToDouble(l_lat), Convert.ToDouble(l_long)));
            }

            l_linea.Locations = l_LocationCol;
            myMap.Children.Add(l_linea);
        }

        /// <summary>
        /// Red version of TrazarLinea that reads dgv_ventas, so sales routes and order routes are
        /// drawn in different colours.
        /// </summary>
        private void TrazarLineaVenta(DataGrid _dgv, int _lat, int _long)
        {
            MapPolyline l_linea = new MapPolyline();
            l_linea.Stroke = new SolidColorBrush(System.Windows.Media.Colors.Red);
            l_linea.StrokeThickness = 3;

            LocationCollection l_LocationCol = new LocationCollection();

            for (int i = 0; i <= dgv_ventas.Items.Count - 1; i++)
            {
                object l_lat = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[_lat];
                object l_long = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[_long];

                l_LocationCol.Add(new Location(Convert.ToDouble(l_lat), Convert.ToDouble(l_long)));
            }

            l_linea.Locations = l_LocationCol;
            myMap.Children.Add(l_linea);
        }

        /// <summary>
        /// Runs on every selection change of the orders grid. The index check skips the -1 that
        /// appears when the selection is cleared or the grid is reloaded. Exceptions not caught by
        /// the inner handlers end up in the message box at the bottom.
        /// </summary>
        private void dgv_pedidos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgv_pedidos.SelectedIndex != -1)
                {
                    // The right panel opens only when it is collapsed and the auto-open box is
                    // ticked. Its click handler is called directly with null arguments.
                    if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }
                    _tabdetalles.SelectedItem = _tabPedido;
                    _tabPedidoC.SelectedItem = _subTabPedido;

                    // Values are read by position from the list query: 0 is the customer code, 1
                    // the seller code and 4 FECHA, while 2 and 3 hold the names shown below.
                    string _codcli = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[0].ToString();
                    string _codvend = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString();
                    string _fecha = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[4].ToString();

                    det_pedido_cliente.Text = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[2].ToString();
                    det_pedido_vendedor.Text = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[3].ToString();
                    det_pedido_fecha.Text = _fecha;
                    // The total is exenta plus gravada plus IVA minus discount, with each NULL
                    // taken as 0 and the result cast to numeric; for example, 100 + 200 + 30 - 10
                    // gives 320. _fecha is the culture-formatted FECHA text, and its first ten
                    // characters are compared as a string with FECHAPRESUPUESTO. Text shorter than
                    // ten characters throws and reaches the outer catch.
                    det_pedido_total.Text = Ponerpuntos(MisFunciones.ConsultarDatoRapido("SELECT cast(isnull(TOTALEXENTA, 0) + isnull(TOTALGRAVADA, 0) + isnull(TOTALIVA, 0) - isnull(TOTALDESCUENTO, 0) as numeric) as TOTALEXENTA FROM PRESUPUESTOVENTAS WHERE CODCLIENTE = " + _codcli + " AND CODVENDEDOR = " + _codvend + " AND FECHAPRESUPUESTO = '" + _fecha.Substring(0, 10) + "' "));

                    // Line items show the last five characters of the barcode and the gross sale
                    // price, and SUBTOTAL is price times quantity (250 × 4 gives 1000). Items of
                    // every order with the same customer, seller and date are listed together.
                    string sqlDetalle = "select right(rtrim(PR.CODIGOBARRA), 5) as CODIGOBARRA, PR.DESPRODUCTO, cast(Pd.PRECIOVENTABRUTO/*NETO*/ as numeric) as PRECIO, cast(Pd.CANTIDAD as numeric) as CANTIDAD, cast((Pd.PRECIOVENTABRUTO/*NETO*/ * Pd.CANTIDAD) as numeric)as SUBTOTAL from PRESUPUESTOVENTAS p join PRESUPUESTOVENTASDETALLE pd on pd.CODPRESUPUESTO = p.CODPRESUPUESTO join PRODUCTOS pr on pr.CODPRODUCTO = pd.CODPRODUCTO WHERE CODCLIENTE = " + _codcli + " AND CODVENDEDOR = " + _codvend + " AND FECHAPRESUPUESTO = '" + _fecha.Substring(0, 10) + "' ";
                    try
                    {
                        dgv_detalle_pedido.ItemsSource = MisFunciones.ExtraerTabla(sqlDetalle).DefaultView;
                    }
                    catch (Exception err)
                    {
                        dgv_detalle_pedido.ItemsSource = null;
                    }

                    // mover el mapa a esa marca y mostrar un puntero
                    object _lat = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[5];
                    // A DBNull cell prints as an empty string, so these two checks skip rows
                    // without coordinates and leave the map where it was.
                    if (_lat.ToString() != "")
                    {
                        object _lon = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[6];
                        if (_lon.ToString() != "")
                        {
                            string _nombre_cliente = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[2].ToString().Trim();

                            Location l_loc = new Location()
                            { Latitude = Convert.ToDouble(_lat), Longitude = Convert.ToDouble(_lon) };
                            myMap.Center = l_loc;
                            // Zoom 20 frames the single point closely before the cursor is moved
                            // to the map centre.
                            myMap.ZoomLevel = 20;
                            MoverCursorAlCentroDelMapa();

                            // The last mark is removed before this order's SUPER_PEDIDO mark,
                            // labelled with the trimmed customer name, is added at the new map
                            // centre.
                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_PEDIDO", _nombre_cliente, l_loc, 0);
                        }
                    }

                    // traer los detalles del pedido para dgv_historial
                    Trae_Detalles_de_Pedido();
                }
            }
            catch (Exception err)
            {
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + err.ToString(), "Error");
            }
        }

        /// <summary>
        /// Reads the current selection of dgv_pedidos, so it must only run while a row is selected,
        /// as the selection handler ensures. The three values are bound as parameters straight from
        /// the row. The IN subquery gathers the line items of every order that matches them, priced
        /// at the net price, while the detail tab uses the gross price.
        /// </summary>
        private void Trae_Detalles_de_Pedido()
        {
            // The grid row has no order code: the order is found by its customer (0), seller (1)
            // and FECGRA (4), the columns the orders list groups by.
            string sql = " select P.CODIGOBARRA ,P.DESPRODUCTO, PVD.CANTIDAD, PVD.PRECIOVENTANETO from PRESUPUESTOVENTASDETALLE PVD join PRODUCTOS P on PVD.CODPRODUCTO = P.CODPRODUCTO where PVD.CODPRESUPUESTO IN (SELECT CODPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE CODCLIENTE = @CODCLI AND CODVENDEDOR = @CODVEN AND FECGRA = @FECGRA)";
            DataRow fila = (dgv_pedidos.Items[dgv_pedidos.SelectedIndex] as DataRowView).Row;
            try
            {
                dgv_historial.ItemsSource = MisFunciones.ExtraerTabla(sql, new SqlParameter("@CODCLI", fila[0]), new SqlParameter("@CODVEN", fila[1]), new SqlParameter("@FECGRA", fila[4])).DefaultView;
            }
            catch (Exception err)
            {
                // A failed query leaves the history grid empty without a message.
                dgv_historial.ItemsSource = null;
            }
        }

        #region P E D I D O S
        /// <summary>
        /// Clicking this text block clears the search text and hides the seller search panel; the
        /// chosen seller in txt_vendedor_pedido stays as it was.
        /// </summary>
        private void TextBlockP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscar_vendedor_pedido.Text = "";
            sp_buscar_vendedor_pedido.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the seller list as the search text changes. Empty text lists every seller,
        /// outside any try, so a failure there reaches the caller. Other text matches NUMVENDEDOR
        /// or DESVENDEDOR anywhere in the value, with single quotes doubled; typing 12 lists every
        /// seller whose number or name contains 12.
        /// </summary>
        private void BuscaVendedor_Pedido(object sender, TextChangedEventArgs e)
        {
            if (txt_buscar_vendedor_pedido.Text.Trim() == "")
            {
                dgv_buscar_vendedor_pedido.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR").DefaultView;
            }
            else
            {
                try
                {
                    dgv_buscar_vendedor_pedido.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR where numvendedor like '%" + txt_buscar_vendedor_pedido.Text.Trim().Replace("'", "''") + "%' or DESVENDEDOR like '%" + txt_buscar_vendedor_pedido.Text.Trim().Replace("'", "''") + "%'").DefaultView;
                }
                catch (Exception err)
                {
                    dgv_buscar_vendedor_pedido.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// Copies the selected seller's NUMVENDEDOR (column 1) into the order filter box, then
        /// clears and hides the search panel. With no selection nothing changes, so Enter on an
        /// empty list does nothing.
        /// </summary>
        private void LlevarVendedorPedido()
        {
            if (dgv_buscar_vendedor_pedido.SelectedIndex != -1)
            {
                txt_vendedor_pedido.Text = (dgv_buscar_vendedor_pedido.Items[dgv_buscar_vendedor_pedido.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscar_vendedor_pedido.Text = "";
                sp_buscar_vendedor_pedido.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enter accepts the highlighted seller. Escape cancels, hides the panel and returns focus
        /// to the filter box.
        /// </summary>
        private void txt_buscar_vendedor_pedido_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LlevarVendedorPedido();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscar_vendedor_pedido.Text = "";
                sp_buscar_vendedor_pedido.Visibility = System.Windows.Visibility.Collapsed;
                txt_vendedor_pedido.Focus();
            }
        }

        /// <summary>
        /// A double-click accepts the highlighted seller, just as Enter does in the search box.
        /// </summary>
        private void dgv_buscarvendedor_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscar_vendedor_pedido.SelectedIndex != -1)
            {
                LlevarVendedorPedido();
            }
        }

        /// <summary>
        /// Moving through the results copies the highlighted NUMVENDEDOR into the search box.
        /// </summary>
        private void dgv_buscarvendedor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscar_vendedor_pedido.SelectedIndex != -1)
            {
                txt_buscar_vendedor_pedido.Text = (dgv_buscar_vendedor_pedido.Items[dgv_buscar_vendedor_pedido.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// The keypad asterisk opens the seller search. Marking the key handled keeps the asterisk
        /// out of the filter box.
        /// </summary>
        private void txt_vendedor_pedido_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true;
                sp_buscar_vendedor_pedido.Visibility = System.Windows.Visibility.Visible;
                txt_buscar_vendedor_pedido.Focus();
            }
        }

        /// <summary>
        /// A change at either end of the range reloads the notifications first and then redraws the
        /// map marks.
        /// </summary>
        private void dt_desde2P_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesPedidos();
            DibujarMarcasEnElMapa();
        }

        private void dt_hasta2P_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            CargarNotificacionesPedidos();
            DibujarMarcasEnElMapa();
        }
        #endregion

        #region N O T I F I C A C I O N E S - P E D I D O  S
        /// <summary>
        /// Sets both notification pickers to today, which gives CargarNotificacionesPedidos a range
        /// from today at 00:00:00 to today at 23:59:59.
        /// </summary>
        private void PreparacionesNotificacionesPedidos()
        {
            dt_desdeNOTIP.SelectedDate = DateTime.Now;
            dt_hastaNOTIP.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// Loads order notifications through the shared connection con instead of MisFunciones. It
        /// opens con if it is closed and closes it after the queries. The reader only tests for
        /// rows and must be closed before the adapter and the count use the same connection. With
        /// no rows the grid is cleared and the count shows 0 without running the count query.
        /// </summary>
        private void CargarNotificacionesPedidos()
        {
            lbl_cant_mar_notif_pedidos.Content = "Conectando a BD.";
            try
            {
                SqlCommand cmd_count = new SqlCommand();
                cmd_count.CommandType = CommandType.Text;
                cmd_count.Connection = con;

                SqlCommand cmd_lista = new SqlCommand();
                cmd_lista.CommandType = CommandType.Text;
                cmd_lista.Connection = con;

                if (!_sw_filtro_vendedor_notificacion_pedido)
                {
                    // Without the seller filter, the count covers every notification with
                    // coordinates and has no date condition. The list has a date condition but no
                    // coordinate condition, so its rows may carry NULL coordinates; the selection
                    // handler checks for those.
                    cmd_count.CommandText = "SELECT count(codnotificacion) FROM notificacionpresupuestoventa WHERE GPS_LATITUD IS NOT NULL AND GPS_LONGITUD IS NOT NULL ";
                    cmd_lista.CommandText = "SELECT N.codnotificacion as CODNOTIFICACION, V.numvendedor as CODVENDEDOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM notificacionpresupuestoventa N JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion JOIN vendedor V ON N.codvendedor = V.codvendedor JOIN clientes CL ON N.codcliente = CL.codcliente " +
                                                " WHERE n.FECGRA >= @1 AND n.FECGRA <= @2";
                }
                else
                {
                    cmd_count.CommandText = "SELECT count(N.codnotificacion) FROM notificacionpresupuestoventa N JOIN vendedor V ON N.codvendedor = V.codvendedor where V.numvendedor = @VENDEDOR and N.GPS_LATITUD IS NOT NULL AND N.GPS_LONGITUD IS NOT NULL ";
                    // The seller is bound as @VENDEDOR and matched exactly against NUMVENDEDOR, so
                    // no quote doubling is needed. List columns are 0 notification code, 1 seller
                    // number, 2 customer number, 3 type number, 4 latitude, 5 longitude and 6
                    // FECGRA; the selection handler reads 0, 4 and 5 by position.
                    cmd_lista.CommandText = "SELECT N.codnotificacion as CODNOTIFICACION, V.numvendedor as CODVENDEDOR, CL.numcliente as CODCLIENTE, T.numtiponotificacion CODTIPONOTIFICACION, n.gps_latitud as GPS_LATITUD, n.gps_longitud as GPS_LONGITUD, n.fecgra as FECGRA FROM notificacionpresupuestoventa N JOIN tiponotificacion T ON N.codtiponotificacion = T.codtiponotificacion JOIN vendedor V ON N.codvendedor = V.codvendedor JOIN clientes CL ON N.codcliente = CL.codcliente" +
                                                " where V.numvendedor = @VENDEDOR and n.FECGRA >= @1 AND n.FECGRA <= @2";
                    cmd_count.Parameters.AddWithValue("@VENDEDOR", txt_vendedor_notificacion_pedido.Text.Trim());
                    cmd_lista.Parameters.AddWithValue("@VENDEDOR", txt_vendedor_notificacion_pedido.Text.Trim());
                }

                // Only the list gets the date range. The end of day is 23:59:59, as in the order
                // loader, and an empty picker becomes DBNull, which matches no row.
                cmd_lista.Parameters.AddWithValue("@1", (object)dt_desdeNOTIP.SelectedDate?.Date ?? DBNull.Value);
                cmd_lista.Parameters.AddWithValue("@2", (object)dt_hastaNOTIP.SelectedDate?.Date.Add(new TimeSpan(23, 59, 59)) ?? DBNull.Value);

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                try
                {
                    SqlDataReader r = cmd_lista.ExecuteReader();

                    DataTable t = new DataTable();
                    if (r.HasRows)
                    {
                        r.Close();
                        // The adapter runs the same command again into a new DataTable, because
                        // the closed reader cannot be read from again.
                        SqlDataAdapter a = new SqlDataAdapter(cmd_lista);
                        a.Fill(t);
                        dgv_notificaciones_pedidos.ItemsSource = t.DefaultView;
                        lbl_cant_mar_3P.Content = cmd_count.ExecuteScalar();
                    }
                    else
                    {
                        r.Close();
                        dgv_notificaciones_pedidos.ItemsSource = null;
                        lbl_cant_mar_3P.Content = "0";
                    }
                }
                catch (Exception err)
                { MessageBox.Show("Exception al ejecutar consultas de la BD: " + err, "Error", MessageBoxButton.OK); }
                // Query errors are shown by the inner catch and the flow still reaches this point,
                // so the connection is closed and the labels refresh after a failed query too. An
                // error before the inner try, such as in con.Open, goes to the outer catch, which
                // only sets the status label.
                con.Close();
                // This count is taken from the grid, so it is 0 when the grid source was cleared.
                lbl_cant_mar_notif_pedidos.Content = dgv_notificaciones_pedidos.Items.Count;
                lbl_ultima_act.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception)
            {
                lbl_cant_mar_notif_pedidos.Content = "Error al conectar BD.";
            }
        }

        /// <summary>
        /// Handles selection in dgv_notificaciones_pedidos. It switches to the notification
        /// sub-tab, centres the map on the row and fills the detail fields with lookups keyed on
        /// CODNOTIFICACION from column 0.
        /// </summary>
        private void dgv_clientes_3P_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (dgv_notificaciones_pedidos.SelectedIndex != -1)
                {
                    if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                    {
                        btn_mostrar_der_Click(null, null);
                    }
                    _tabdetalles.SelectedItem = _tabPedido;
                    _tabPedidoC.SelectedItem = _subTabNotificacionPedido;

                    string _cod = (dgv_notificaciones_pedidos.Items[dgv_notificaciones_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[0].ToString().Trim();

                    // mover el mapa a esa marca y mostrar un puntero
                    object _lat = (dgv_notificaciones_pedidos.Items[dgv_notificaciones_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[4];
                    // Rows whose coordinates are DB NULL print as empty strings and skip the map
                    // step, but the detail lookups below still run.
                    if (_lat.ToString() != "")
                    {
                        object _lon = (dgv_notificaciones_pedidos.Items[dgv_notificaciones_pedidos.SelectedIndex] as DataRowView).Row.ItemArray[5];
                        if (_lon.ToString() != "")
                        {
                            Location l_loc = new Location()
                            { Latitude = Convert.ToDouble(_lat), Longitude = Convert.ToDouble(_lon) };
                            myMap.Center = l_loc;
                            myMap.ZoomLevel = 20;
                            Quitar_Ultima_Marca_Del_Mapa();
                            // Here the old mark is removed and the SUPER_NOTIF_PEDIDO mark,
                            // labelled with the notification code, is added before the cursor
                            // moves. In the orders handler the cursor moves first.
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_PEDIDO", _cod, l_loc, 0);
                            
                            MoverCursorAlCentroDelMapa();
                        }
                    }

                    // The code is inserted as an unquoted number literal. Each lookup fetches one
                    // value for that notification: its FECGRA, the trimmed seller name and the
                    // customer name.
                    det_noti_fechaP.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONPRESUPUESTOVENTA WHERE CODNOTIFICACION = " + _cod + " ");
                    det_noti_vendedorP.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESVENDEDOR)) FROM VENDEDOR C JOIN NOTIFICACIONPRESUPUESTOVENTA N ON C.CODVENDEDOR = N.CODVENDEDOR WHERE N.CODNOTIFICACION = " + _cod + " ");
                    // The customer text is NOMBRE and APELLIDO, each trimmed and joined by a
                    // single space.
                    det_noti_clienteP.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONPRESUPUESTOVENTA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + _cod + " ");

                    // The detail grid shows the notification's type number and description, both
                    // trimmed.
                    dgv_detalle_notificacionP.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONPRESUPUESTOVENTA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + _cod + " ").DefaultView;
                }
            }
            catch (Exception err)
            {
                MessageBox.Show("El mensaje de error:" + Environment.NewLine + err.ToString(), "Error");
            }
        }

        /// <summary>
        /// Clears and hides the notification seller search; the chosen seller stays unchanged.
        /// </summary>
        private void TextBlock2P_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            txt_buscar_vendedor_notificacion_pedido.Text = "";
            sp_buscar_vendedor_notificacion_pedido.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the highlighted seller number into the notification filter box and closes the
        /// search. It does nothing when no row is selected.
        /// </summary>
        private void LlevarVendedorNotificacionPedido()
        {
            if (dgv_buscar_vendedor_notificacion_pedido.SelectedIndex != -1)
            {
                txt_vendedor_notificacion_pedido.Text = (dgv_buscar_vendedor_notificacion_pedido.Items[dgv_buscar_vendedor_notificacion_pedido.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
                txt_buscar_vendedor_notificacion_pedido.Text = "";
                sp_buscar_vendedor_notificacion_pedido.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Enter accepts the highlighted seller. Escape cancels and returns focus to the
        /// notification filter box.
        /// </summary>
        private void txt_buscar_vendedor_notificacion_pedido_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LlevarVendedorNotificacionPedido();
            }
            else if (e.Key == Key.Escape)
            {
                txt_buscar_vendedor_notificacion_pedido.Text = "";
                sp_buscar_vendedor_notificacion_pedido.Visibility = System.Windows.Visibility.Collapsed;
                txt_vendedor_notificacion_pedido.Focus();
            }
        }

        private void dgv_buscar_vendedor_notificacion_pedido_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgv_buscar_vendedor_notificacion_pedido.SelectedIndex != -1)
            {
                LlevarVendedorNotificacionPedido();
            }
        }

        /// <summary>
        /// Moving through the results copies the highlighted NUMVENDEDOR into the search box.
        /// </summary>
        private void dgv_buscar_vendedor_notificacion_pedido_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgv_buscar_vendedor_notificacion_pedido.SelectedIndex != -1)
            {
                txt_buscar_vendedor_notificacion_pedido.Text = (dgv_buscar_vendedor_notificacion_pedido.Items[dgv_buscar_vendedor_notificacion_pedido.SelectedIndex] as DataRowView).Row.ItemArray[1].ToString().Trim();
            }
        }

        /// <summary>
        /// Runs the same search as BuscaVendedor_Pedido for the notification picker: empty text
        /// lists all sellers, and other text matches number or name by substring with quotes
        /// doubled.
        /// </summary>
        private void BuscaVendedor_NotificacionPedido(object sender, TextChangedEventArgs e)
        {
            if (txt_buscar_vendedor_notificacion_pedido.Text.Trim() == "")
            {
                dgv_buscar_vendedor_notificacion_pedido.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR").DefaultView;
            }
            else
            {
                try
                {
                    dgv_buscar_vendedor_notificacion_pedido.ItemsSource = MisFunciones.ExtraerTabla("SELECT CODVENDEDOR, NUMVENDEDOR, DESVENDEDOR FROM VENDEDOR where numvendedor like '%" + txt_buscar_vendedor_notificacion_pedido.Text.Trim().Replace("'", "''") + "%' or DESVENDEDOR like '%" + txt_buscar_vendedor_notificacion_pedido.Text.Trim().Replace("'", "''") + "%'").DefaultView;
                }
                catch (Exception err)
                {
                    dgv_buscar_vendedor_notificacion_pedido.ItemsSource = null;
                }
            }
        }

        /// <summary>
        /// The keypad asterisk opens the notification seller search, and the handled flag keeps the
        /// character out of the box.
        /// </summary>
        private void txt_vendedor_notificacion_pedido_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Multiply)
            {
                e.Handled = true;
                sp_buscar_vendedor_notificacion_pedido.Visibility = System.Windows.Visibility.Visible;
                txt_buscar_vendedor_notificacion_pedido.Focus();
            }
        }


        #endregion
    }
}
